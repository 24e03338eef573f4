// Stand-in for the host (the game): one hit on an enemy.
public struct HitInstance
{
    public int DamageDealt;
    public bool NonLethal;
}
