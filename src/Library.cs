namespace Nautilus
{
    /// <summary>
    /// A third-party library listed on the credits page, with its licence and homepage URLs.
    /// </summary>
    public class Library
    {
        public string name { get; set; }
        public string license { get; set; }
        public string homepage { get; set; }

        public Library(string name, string license, string homepage)
        {
            this.name = name;
            this.license = license;
            this.homepage = homepage;
        }
    }
}
