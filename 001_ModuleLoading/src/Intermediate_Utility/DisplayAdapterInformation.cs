/*
 * Defines an empty class whose only member is a parameterless constructor.
 */
using Microsoft.CSharp;


namespace Intermediate_Utility
{
    public class DisplayAdapterInformation
    {
        public DisplayAdapterInformation()
        {
        }
    }
}
