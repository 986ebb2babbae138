/*
 * Declares callback delegate types that take no argument, a long or an int.
 */
namespace DordaTra
{
    public delegate void VoidHandler();
    public delegate void LongHandler(long val);
    public delegate void IntHandler(int val);

}
