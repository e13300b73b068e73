/*
 * Status values for a Log entry; each starts at Nothing.
 */
namespace LogReader
{
    public enum State
    {
        Nothing,
        Irrelevent,
        Added,
        Modifie,
        Same,
        Different,
        New,
        Deleted
    }
}
