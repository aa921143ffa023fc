using System;
using System.Reactive.Linq;

namespace LorbeLix.Measurements.Base
{
    /// <summary>
    /// Provides event arguments for a measurement-related event.
    /// </summary>
    public class MeasurementEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the measurement associated with the event.
        /// </summary>
        public IMeasurement Measurement { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementEventArgs"/> class with the specified measurement.
        /// </summary>
        /// <param name="measurement">The measurement associated with the event.</param>
        public MeasurementEventArgs(IMeasurement measurement)
        {
            // The measurement is stored as given with no null check, so handlers must tolerate a
            // null measurement.
            this.Measurement = measurement;
        }
    }
    /// <summary>
    /// Carries one newly acquired frame to subscribers of a new-data event.
    /// </summary>
    public class NewDataAvailableEventArgs : EventArgs
    {
        public DataFrame DataFrame { get; }
        public NewDataAvailableEventArgs(DataFrame dataFrame)
        {
            // The frame is stored by reference, not copied, so listeners share it with the sender.
            this.DataFrame = dataFrame;
        }
    }

}
