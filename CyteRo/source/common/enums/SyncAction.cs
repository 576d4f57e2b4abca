/*
 * Lists the three statement kinds that the sync action beans report.
 */
namespace CyteRo.source.common.enums {
    public enum SyncAction {
        INSERT, UPDATE, DELETE
    }
}
