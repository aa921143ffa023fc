/*
 * Bundles a curve fit: the fit setup, its start parameters, the result, the fitted curve for
 * plotting and the optional data interval it covers.
 */
using System.Collections.Generic;
using SciChart.Charting.Model.DataSeries;
using LorbeLix.Measurements.Base.Fitting;

namespace LorbeLix.Measurements.Base
{
   public record MeasurementFit(
      FittingConfiguration Configuration,
      IReadOnlyList<StartParameter> StartParameters,
      FitResult Result,
      IDataSeries Curve,
      DataInterval? DataBounds);
}
