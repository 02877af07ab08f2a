namespace Lorrato.MergedEnemyMod
{
    /// <summary>
    /// The optional Wesley's Enemies mutations; the values travel in WesleyAttackRPC.
    /// </summary>
    internal enum WesleyMutationKind
    {
        Hydroshock = 0,
        Flashpoint = 1,
        Scrambler = 2,
        Crossfire = 3,
        Barrage = 4,
        Effigy = 5
    }
}
