/*
 * Read-only combat state: whether dead, how much protection remains, and whether shimmering.
 */
namespace Prinodex.Combat
{
    public interface IProtectable
    {
        bool IsDead { get; }
        float ProtectionLeft { get; }
        bool Shimmering { get; }
    }
}
