using FenviRen.JSON_Objects;
using System.Collections.Generic;

namespace FenviRen.Global_Object
{
    /// <summary>
    /// beats is the count per bar and beatType the note value that gets one beat, as in a time
    /// signature.
    /// </summary>
    public class TimeSignatureObject
    {
        public int beats { get; set; }
        public int beatType { get; set; }
    }
    
    /// <summary>
    /// I base flow.
    /// </summary>
    public class IBaseFlow
    {
        /// <summary>
        /// Process the specified data, socketSessionID and requestData.
        /// </summary>
        /// <returns>The process.</returns>
        /// <param name="data">Data.</param>
        /// <param name="socketSessionID">Socket session I.</param>
        /// <param name="requestData">Request data.</param>
        public virtual object process(object data, string socketSessionID, BaseRequestJSonObject requestData)
        {
            // The base flow returns an empty dictionary; subclasses override process to return
            // their response data.
            return new Dictionary<object, object>();
        }
    }
}
