/*
 * Named string constants for symbols used in displayed text, so callers use a name instead of
 * pasting the character. Each is a public const, so its value is compiled into each caller.
 * Changing one needs a rebuild of the assemblies that use it.
 */
namespace LorbeLix.Foundation;

public static class Unicode
{
    public const string Dash = "—";

    public const string Diamond = "◇";

    public const string ElementOf = "∈";

    public const string Eye = "👁";

    public const string HeavyCheckMark = "✔";

    public const string HeavyLeft = "❮";

    public const string HeavyPlusSign = "➕";

    public const string HeavyRight = "❯";

    /// <summary>
    /// Mu and Micro are separate constants, and comparisons match exact characters, not appearance.
    /// </summary>
    public const string Mu = "μ";

    public const string MultiplicationX = "✕";

    public const string NotElementOf = "∉";

    public const string FiftyOhm = "50 Ω";

    public const string PawPrints = "🐾";

    public const string Refresh = "🗘"; // Clockwise circle arrow

    public const string Infinity = "∞";

    public const string InformationSource = "ℹ";

    public const string WarningSign = "⚠";

    public const string g2 = "\u200A𝒈⁽²⁾";

    public const string nameless = "𝘯𝘢𝘮𝘦𝘭𝘦𝘴𝘴";

    public const string Micro = "µ";
}
