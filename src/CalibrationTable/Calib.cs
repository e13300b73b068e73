/*
 * Holds seven double readings for one calibration entry; the parameterless constructor leaves all
 * seven at 0, and the other sets each from its matching argument.
 */
namespace LogReader.CalibrationTable
{
    internal class Calib
    {
        internal double Inside, Ambient, Setting, Upper, Lower, Lid, Other;

        internal Calib() { }
        internal Calib(double _inside, double _ambient, double _setting, double _upper, double _lower, double _lid, double _other)
        {
            Inside = _inside;
            Ambient = _ambient;
            Setting = _setting;
            Upper = _upper;
            Lower = _lower;
            Lid = _lid;
            Other = _other;
        }
    }
}
