using System;

namespace RenvaLix.NINA.Nightfront.Import
{
    // Thrown when a NightFront import fails.
    public class NightFrontImportException : Exception
    {
        // Name of the unrecognized type, if that is why the import failed.
        public string UnknownTypeName { get; init; }

        /// <summary>
        /// UnknownTypeName stays unset unless the thrower sets it through init.
        /// </summary>
        public NightFrontImportException(string message) : base(message) { }
        public NightFrontImportException(string message, Exception innerException) : base(message, innerException) { }
    }
}
