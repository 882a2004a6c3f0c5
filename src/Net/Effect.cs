/*
 * Three effect kinds, Harm, Help and Neutral; zero and default is Harm.
 */
namespace LorviNex.Net
{
    internal enum Effect { Harm, Help, Neutral }
}
