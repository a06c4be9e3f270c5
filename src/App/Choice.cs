/*
 * Declares a three-member choice enum; its first member, None, is the zero default.
 */
namespace App
{
    public enum Choice { None, First, Second }
}
