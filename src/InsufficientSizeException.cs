using System;
using System.Runtime.Serialization;

namespace Agilent.Common.MemoryManager
{
    /// <summary>The exception that is thrown when the requested size, etc. by user is larger than an available space.</summary>
	[Serializable]
	public class InsufficientSizeException : Exception
	{
		/// <summary>
		/// Every message begins with this text, and the message constructors append " - " and the
		/// caller's detail after it.
		/// </summary>
		private const string _text = "Requested size is larger than the available size.";

        /// <summary>
        /// Initializes a new instance of <see cref="InsufficientSizeException"/> with a generic message.
        /// </summary>
        public InsufficientSizeException() : base(_text) { }

        /// <summary>
        /// Initializes a new instance of <see cref="InsufficientSizeException"/> with a specific message about memory allocation.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
		public InsufficientSizeException(string message) : base(_text + " - " + message) {}

        /// <summary>
        /// Initializes a new instance of <see cref="InsufficientSizeException"/> with a specific message and an inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception.
        /// If the <paramref name="inner"/> parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception.
        /// </param>
        public InsufficientSizeException(string message, Exception inner) : base(_text + " - " + message, inner) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="InsufficientSizeException"/> class for serialization.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object 
        /// data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information 
        /// about the source or destination.</param>
        protected InsufficientSizeException(SerializationInfo info, StreamingContext context) : base(info, context) {}
	}
}
