namespace DordaTra;

public static partial class ElementDB
{
}
