namespace FreeRecorderExplorer
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The device's recordings, in the order the device lists them.
    /// </summary>
    public class RecordsCollection : ObservableCollection<RecordItem>
    {
    }

    public class RecordItem
    {
        public string Name { get; set; }
    }
}
