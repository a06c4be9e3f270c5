/*
 * Declares a level enum numbered 0 for None through 3 for Critical.
 */
namespace App
{
    public enum Level { None, Low, High, Critical }
}
