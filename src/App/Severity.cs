/*
 * Declares a severity enum numbered 0 to 3, separate from Level despite both having Critical.
 */
namespace App
{
    public enum Severity { None, Minor, Major, Critical }
}
