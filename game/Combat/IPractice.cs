/*
 * Contract for reading a named skill's integer level and practising that skill by an amount.
 */
namespace Prinodex.Combat
{
    public interface IPractice
    {
        int SkillLevel(string skill);
        void Practise(string skill, int amount);
    }
}
