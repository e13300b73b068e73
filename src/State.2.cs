using System.Windows;
using System.Security.Cryptography;

namespace LogReader
{
    public enum State
    {
        Nothing,
        Same,
        Different,
        New,
        Deleted
    }
}
