using LorbeLix.Foundation;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments
{
    public static class EventExtensions
    {
        /// <summary>Prevents a possibility of a return value of null or State.Invalid.  Useful
        /// in C# versions 8 and earlier, all of which do not have sufficient
        /// null analysis detection to detect that 'event.state' should never
        /// be either null or State.Invalid.</summary>
        public static State getValidState(this Event @event)
        {
            if (@event is null || (@event.state != State.Low && @event.state != State.Rising && @event.state != State.High))
            {
                Checker.ShouldNotBeHere();
                return State.Low;
            }
            return @event.state;
        }

        /// <summary>Generates 'trace' from 'events'.  Specifically, creates two lists (the
        /// 'time' list and the 'state' list), which always have the same number of items.
        /// If 'events' is empty, the 'time' list and 'state' list will both be empty.
        /// If 'events' is not empty, timeList[0] holds events[0].time, stateList[0]
        /// holds events[0].state.</summary>
        /// <remarks>
        /// <para>If 'events' is not empty, timeList.Last() is at least windowSize.</para>
        /// </remarks>
        public static (List<long> timeList, List<State> stateList) getTrace(this Event[] events, long windowSize, int maxEvents)
        {
            List<long> timeList = new List<long>();
            List<State> stateList = new List<State>();
            if (events.Length == 0)
                return (timeList, stateList);

            // The first event is taken as is, so the trace starts at events[0].time even when that
            // is not zero.
            timeList.Add(events[0].time);
            stateList.Add(events[0].getValidState());
            var prevState = stateList[0];
            foreach (Event thisEvent in events.Skip(1))
            {
                var state = thisEvent.getValidState();
                // Two equal states in a row carry no transition, so nothing is added and prevState
                // stays as it was.
                if (prevState == state)
                    Checker.ShouldNotBeHere();
                else
                {
                    // A non-Low previous state is repeated at this event's time, giving a vertical
                    // edge: for Rising at 10 then High at 20, the lists become
                    // (10,Rising),(20,Rising),(20,High).
                    if (prevState != State.Low)
                    {
                        timeList.Add(thisEvent.time);
                        stateList.Add(prevState);
                    }
                    timeList.Add(thisEvent.time);
                    stateList.Add(state);
                    prevState = state;
                }
            }
            // The trace is extended to the window end so the last state is drawn across the whole
            // window; if the last time already reaches windowSize, nothing is added.
            if (timeList.Last() < windowSize)
            {
                timeList.Add(windowSize);
                // Once stateList holds maxEvents entries, the tail is drawn as Low instead of
                // holding the last state.
                if (stateList.Count < maxEvents)
                    stateList.Add(prevState);
                else
                    stateList.Add(State.Low);
            }
            return (timeList, stateList);
        }
    }
}
