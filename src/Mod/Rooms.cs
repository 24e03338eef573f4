namespace Encore
{
    internal static class Rooms
    {
        // Та же комната — совпадение имени или имя с суффиксом через «_».
        // Same room: equal names, or the name followed by an «_» suffix.
        internal static bool Same(string actual, string room)
        {
            if (actual == null || room == null) return false;
            // "Room" matches "Room" and "Room_2", not "Room2".
            return actual == room || actual.StartsWith(room + "_");
        }
    }
}
