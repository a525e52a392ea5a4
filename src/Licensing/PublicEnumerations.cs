/*
 * Names the two key kinds the licensing code uses: RandomKey and MD5Key.
 */
namespace Licensing
{
    public enum KeyTypes
    {
        RandomKey,
        MD5Key
    }
}
