/*
 * Holds one plotted result of a measurement: its chart series, extra backend data, an optional
 * curve fit and the group it belongs to.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;

namespace LorbeLix.Measurements.Base
{

   public class MeasurementData
   {
      public string Name { get; init; }

      /// <summary>
      /// Extra configuration specific data like selected histogram or correlation trace, auto-correlation, etc.
      /// </summary>
      public required object BackendData { get; init; }

      public required IList<IDataSeries> DataSeries { get; init; }

      /// <summary>
      /// Unlike the other members this one is not required, so a MeasurementData can be built
      /// without any fit.
      /// </summary>
      public MeasurementFit Fit { get; init; }
      public required System.Guid GroupId { get; init; }
   }
}
