/*
 * Contract for turning unit prefixes into UnitFactor values, giving their multipliers, and listing
 * the prefixes and factors it supports.
 */
using System.Collections.Generic;

namespace LorbeLix.Primitives;

public interface IUnitConversionService
{
    UnitFactor GetUnitFromPrefix(string prefix);
    double GetBaseMultiplier(UnitFactor unit);
    double GetUnitMultiplier(UnitFactor unit);
    IReadOnlyList<string> GetUnitPrefixes(UnitFactor unit);
    IReadOnlyList<UnitFactor> GetSupportedFactors();
}
