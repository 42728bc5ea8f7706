/*
 * A callback type taking a message and the newln flag, which defaults to true.
 */
namespace NVValidatorTest
{
    public delegate void PrintText(string message, bool newln=true);
}
