/*
 * Exception marking a log record that the importer deliberately rejects.
 */
namespace PelriRia.LogParser
{
    using System;

    class MLLogImportException : Exception
    {
        public MLLogImportException() : base() { }
        public MLLogImportException(string msg) : base(msg) { }
    }
}
