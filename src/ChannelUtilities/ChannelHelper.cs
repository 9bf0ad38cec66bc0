/*
 * Declares an empty internal class that holds no fields, members or behaviour.
 */
namespace ChannelUtilities
{
    internal class ChannelHelper
    {
    }
}
