namespace BasePatcher.Components
{
    ///<summary>Egy letöltésre váró fájl a listából.</summary>
    public class Newfile
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }
}
