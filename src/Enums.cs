/*
 * Declares two plain enumerations, RoomLook and Track, with default zero-based values.
 */
namespace Aldemex
{
    public enum RoomLook { Crypt, Flooded, Forge }
    public enum Track { None, Menu, Crypt, Boss }
}
