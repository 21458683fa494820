namespace Aldemex
{
    public enum ItemKind { Weapon, Tool, Spell }
    public enum Mode { Title, Cutscene, Play, Dialogue, Boon, Pause, Dead, Busy }
    public enum RoomLook { Crypt, Flooded, Forge }
    /// <summary>
    /// None comes first, so an unset Track reads as None.
    /// </summary>
    public enum Track { None, Menu, Crypt, Boss }
}
