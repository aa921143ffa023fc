/*
 * Maps unit prefixes to UnitFactor values and multipliers for one unit type and one base unit,
 * both fixed at construction. Disk space uses binary steps from One to Giga, and every other unit
 * type uses decimal steps from Femto to Tera. Multipliers are available either absolutely or
 * relative to the base unit. Factors missing from the table fall back to a multiplier of 1.
 */
using System.Linq;

namespace LorbeLix.Primitives;

public class UnitConversionService : IUnitConversionService
{
   private readonly System.Collections.Generic.IReadOnlyDictionary<UnitFactor, FactorValue> _unitMultiplierPairs;
   private readonly double _baseMultiplier;
   private readonly UnitFactor _baseUnit;

   public UnitConversionService(UnitFactor baseUnit, UnitType unitType)
   {
      if (unitType == UnitType.DiskSpace)
      {
         _unitMultiplierPairs = new System.Collections.Generic.Dictionary<UnitFactor, FactorValue>()
         {
            { UnitFactor.One, new FactorValue(1, "") },
            { UnitFactor.Kilo, new FactorValue(1024, "K") },
            { UnitFactor.Mega, new FactorValue(1048576, "M") },
            { UnitFactor.Giga, new FactorValue(1073741824, "G") }
         };
      }
      else
      {
         _unitMultiplierPairs = new System.Collections.Generic.Dictionary<UnitFactor, FactorValue>()
         {
            { UnitFactor.Femto, new FactorValue(1e-15, "f") },
            { UnitFactor.Pico, new FactorValue(1e-12, "p") },
            { UnitFactor.Nano, new FactorValue(1e-9, "n") },
            { UnitFactor.Micro, new FactorValue(1e-6, "μ", "µ", "u") },
            { UnitFactor.Milli, new FactorValue(1e-3, "m") },
            { UnitFactor.One, new FactorValue(1, "") },
            { UnitFactor.Kilo, new FactorValue(1e3, "k") },
            { UnitFactor.Mega, new FactorValue(1e6, "M") },
            { UnitFactor.Giga, new FactorValue(1e9, "G") },
            { UnitFactor.Tera, new FactorValue(1e12, "T") }
         };
      }

      // A base unit that is missing from the table, such as Pico for disk space, gets a base
      // multiplier of 1.
      _baseMultiplier = _unitMultiplierPairs.TryGetValue(baseUnit, out var fv) ? fv.Factor : 1;

      _baseUnit = baseUnit;
   }

   public UnitFactor GetUnitFromPrefix(string prefix)
   {
      // An unknown or null prefix falls back to the base unit's first prefix. If the base unit has
      // no entry, the empty prefix is used, which both tables map to One, so the lookup below
      // always finds a match.
      if (!_unitMultiplierPairs.Any(x => x.Value.Prefixes.Contains(prefix)))
         prefix = GetUnitPrefixes(_baseUnit).FirstOrDefault() ?? "";
      return _unitMultiplierPairs.FirstOrDefault(x => x.Value.Prefixes.Contains(prefix)).Key;
   }

   public double GetBaseMultiplier(UnitFactor unit) =>
      _unitMultiplierPairs.ContainsKey(unit) ? _unitMultiplierPairs[unit].Factor : 1;

   /// <summary>
   /// For example, with Milli as the base unit, Kilo gives 1e3 / 1e-3 = 1e6.
   /// </summary>
   public double GetUnitMultiplier(UnitFactor unit) =>
      _unitMultiplierPairs.ContainsKey(unit) ? _unitMultiplierPairs[unit].Factor / _baseMultiplier : 1;

   public System.Collections.Generic.IReadOnlyList<string> GetUnitPrefixes(UnitFactor unit) =>
      _unitMultiplierPairs.ContainsKey(unit) ? _unitMultiplierPairs[unit].Prefixes : System.Array.Empty<string>();

   public System.Collections.Generic.IReadOnlyList<UnitFactor> GetSupportedFactors() => _unitMultiplierPairs.Keys.ToArray();

   /// <summary>
   /// params lets each entry list any number of accepted prefixes. The first prefix is the one
   /// GetUnitFromPrefix falls back to.
   /// </summary>
   private record FactorValue(double Factor, params string[] Prefixes);
}
