/*
 * Contract for mapping prefix strings to UnitFactor values and for reading each factor's
 * multiplier and its accepted prefixes.
 */
namespace LorbeLix.Primitives;

public interface IUnitConversionService
{
   UnitFactor GetUnitFromPrefix(string prefix);

   double GetBaseMultiplier(UnitFactor unit);

   double GetUnitMultiplier(UnitFactor unit);

   System.Collections.Generic.IReadOnlyList<string> GetUnitPrefixes(UnitFactor unit);

   System.Collections.Generic.IReadOnlyList<UnitFactor> GetSupportedFactors();
}
