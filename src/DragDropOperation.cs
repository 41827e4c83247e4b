namespace LanraNex
{
    /// <summary>
    /// Where a dragged item goes, relative to the item it is dropped on
    /// </summary>
    public enum DropPosition
    {
        Before,
        After
    }

    /// <summary>
    /// The item being dragged between the settings page's column lists, and where it is to be dropped
    /// </summary>
    public class DragDropOperation
    {
        /// <summary>
        /// Held as object so items from either list fit. The receiver casts it back.
        /// </summary>
        public object Payload { get; set; }
        public DropPosition DropPosition { get; set; }
    }
}
