using System;
using System.Collections.Generic;

namespace ValdaTro
{
    /// <summary>
    /// Zdroj zaznamenaných volaní NCZI pre prehliadač logov
    /// </summary>
    public interface ICallsDataSource
    {
        IEnumerable<string> GetServiceNames();
        IEnumerable<CallEntry> GetCalls(DateTime since, DateTime until);
        /// <summary>
        /// callId is a CallEntry.Id returned by GetCalls.
        /// </summary>
        List<CallFileInfo> GetCallFileInfos(string callId);
        /// <summary>
        /// fileName is one of the names returned by GetCallFileInfos for the same call.
        /// </summary>
        string GetSingleCallFile(string callId, string fileName);
    }
}
