/*
 * A plain value type holding a binary file name and a class code string.
 */
namespace RenvoRia
{
    public struct HWInfo
    {
        public string BinaryFileName { get; set; }
        public string HWClassCode;
    }
}
