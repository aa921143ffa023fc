/*
 * Lists how input impedance may be forced: not at all, high or low.
 */
namespace LorbeLix.Instruments.Flavors;
public enum ForceImpedanceMode
{
    None, High, Low
}
