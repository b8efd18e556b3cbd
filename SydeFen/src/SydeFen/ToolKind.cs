/*
 * Tool identifiers with fixed explicit values. Unknown = 0 is the default.
 */
namespace SydeFen
{
    public enum ToolKind
    {
        Unknown = 0,
        Backup = 1,
        AscII = 2,
        ExpressionCalculator = 3,
        Volt_mA_pts = 4,
        ThermoCouple = 5,
        FileExplorer = 6
    }
}
