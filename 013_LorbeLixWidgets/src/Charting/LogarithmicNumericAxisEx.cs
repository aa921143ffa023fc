/*
 * A logarithmic axis that adds no members to the limitable base axis it extends.
 */
using Charts;

namespace LorbeLix.Widgets.Charting;

public class LogarithmicNumericAxisEx: LimitableLogarithmicNumericAxis
{
}
