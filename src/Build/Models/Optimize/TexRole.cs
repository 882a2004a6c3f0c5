/*
 * Lists three texture roles: Color, Normal and Emission, with Color as zero.
 */
namespace LorviNex.Build.Models.Optimize
{
    internal enum TexRole { Color, Normal, Emission }
}
