using CyteRo.source.common.beans;

namespace CyteRo.source.common.interfaces {
    /// <summary>
    /// Interface for listening to sync events, so that pages can refresh if something has changed in the db
    /// </summary>
    internal interface ISyncListener {
        /// <summary>
        /// SyncStarted comes before the sync runs and SyncProcessed after, with its result.
        /// </summary>
        void SyncStarted();
        void SyncProcessed(SyncProcessedResultBean result);
    }
}
