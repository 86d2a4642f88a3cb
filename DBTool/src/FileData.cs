namespace DBTool
{
    /// <summary>
    /// One backup file in the list: its name and path, the date and time number from its trailer,
    /// and the console and MySQL versions it was made with.
    /// </summary>
    public class FileData
    {
        public string Name { get; set; }
        public string Year { get; set; }
        public string Month { get; set; }
        public string Day { get; set; }
        public string Number { get; set; }
        public string Path { get; set; }
        public string Apro { get; set; }
        public string MySQL { get; set; }
    }
}
