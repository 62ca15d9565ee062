namespace Prinodex.Combat
{
    public interface IDamageable
    {
        /// <summary>
        /// Applies damage.
        /// </summary>
        bool ApplyDamage(DamageInfo info);

        /// <summary>What this is called, for messages.</summary>
        string DamageName { get; }

        /// <summary>Whether this is a player.</summary>
        bool IsPlayer { get; }
    }

    /// <summary>Something that can have a weapon out.</summary>
    public interface ICombatant
    {
        bool WeaponOut { get; }
    }

    /// <summary>A bag of stacks that can be counted and taken from.</summary>
    public interface IInventory : IItemReceiver
    {
        int Count(string id);

        /// <summary>How many of <paramref name="count"/> of an item there is room for.</summary>
        int Room(string id, int count);

        /// <summary>Takes <paramref name="count"/> of an item and says whether it did;
        /// <paramref name="taken"/>, if given, lists what was removed.</summary>
        bool Take(string id, int count, System.Collections.Generic.List<(string item, int count)> taken = null);
    }

    public interface IItemReceiver
    {
        /// <summary>Puts items away.</summary>
        void AddItem(string id, int count);
    }

    /// <summary>What a player knows.</summary>
    public interface IKnowledge
    {
        /// <summary>Whether they can work this item.</summary>
        bool CanWork(string item);

        /// <summary>Whether they have this node.</summary>
        bool Owns(string node);
    }
}
