using System.Collections.Generic;

namespace FenviRen.JSON_Objects
{
    /// <summary>
    /// Request envelope received over the socket. Field names are in camelCase and are used as they
    /// stand when mapping to JSON.
    /// </summary>
    public class BaseRequestJSonObject
    {
        /// <summary>
        /// Gets or sets the client id.
        /// </summary>
        /// <value>The client id.</value>
        public string clientID { get; set; }
        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        /// <value>The client secret.</value>
        public string clientSecret { get; set; }
        /// <summary>
        /// Gets or sets the name of the method.
        /// </summary>
        /// <value>The name of the method.</value>
        public int methodName { get; set; }
        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>The token.</value>
        public string token { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is student mode.
        /// </summary>
        /// <value><c>true</c> if this instance is student mode; otherwise, <c>false</c>.</value>
        public bool isStudentMode { get; set; }
        /// <summary>
        /// Gets or sets the installation identifier.
        /// </summary>
        /// <value>The installation identifier.</value>
        public string installationId { get; set; }
        /// <summary>
        /// Gets or sets the expired date.
        /// </summary>
        /// <value>The expired date.</value>
        public string expiredDate { get; set;  }
        /// <summary>
        /// Gets or sets the encoding.
        /// </summary>
        /// <value>The encoding.</value>
        public string encoding { get; set; }
        /// <summary>
        /// Gets or sets the request date.
        /// </summary>
        /// <value>The request date.</value>
        public string requestDate { get; set; }
        /// <summary>
        /// Gets or sets the local request date.
        /// </summary>
        /// <value>The local request date.</value>
        public string localRequestDate { get; set; }
        /// <summary>
        /// Gets or sets the timezone offset.
        /// </summary>
        /// <value>The timezone offset.</value>
        public float timezoneOffset { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BaseRequestJSonObject"/> is encryption.
        /// </summary>
        /// <value><c>true</c> if encryption; otherwise, <c>false</c>.</value>
        public bool noEncryption { get; set; }
        /// <summary>
        /// Gets or sets the lang.
        /// </summary>
        /// <value>The lang.</value>
        public string lang { get; set; }
        /// <summary>
        /// Gets or sets the function identifier.
        /// </summary>
        /// <value>The function identifier.</value>
        public string functionId { get; set; }
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public Dictionary<object, object> data { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRequestJSonObject"/> class.
        /// </summary>
        public BaseRequestJSonObject()
        {
        }
    }
}
