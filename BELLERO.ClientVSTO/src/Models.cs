/*
 * Declares an empty internal class that has only a parameterless constructor.
 */
using Newtonsoft.Json.Serialization;

namespace BELLERO.ClientVSTO
{
    class Models
    {
        public Models()
        {
        }
}
}
