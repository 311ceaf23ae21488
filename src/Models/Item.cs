namespace WelleZo.Models
{
    /// <summary>
    /// What the workset tree shows of a folder or a file.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
