/*
 * writeFile asks the registered IFileHelper for the external folder path, passing an empty name so
 * the folder itself comes back. It opens that folder with PCLStorage, creates a file named after
 * the current local time, and writes the whole text built by toCSV in one call. Two exports within
 * the same second get the same name, and ReplaceExisting keeps only the later one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using PCLStorage;
using Xamarin.Forms;

namespace Nautilus
{
    /// <summary>
    /// Exports measurements as one semicolon-separated file in the external folder: a header line,
    /// then one line per measurement (user, time, SBP, DBP, HR).
    /// </summary>
    public class CSVFile
    {
        const string SEPARATOR = ";";
        const string HEADER = "user;time;sbp;dbp;hr";

        public async Task writeFile(List<CSVData> data)
        {
            IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(DependencyService.Get<IFileHelper>().GetExternalFilePath(""));
            IFile file = await rootFolder.CreateFileAsync("export_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv", CreationCollisionOption.ReplaceExisting);

            await file.WriteAllTextAsync(toCSV(data));
        }

        static string toCSV(List<CSVData> data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(HEADER).Append("\n");
            foreach (CSVData row in data)
            {
                sb.Append(row.username).Append(SEPARATOR);
                // The invariant culture and a fixed pattern keep times and numbers identical
                // whatever the phone's language. Every line ends in a bare newline.
                sb.Append(row.timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(SEPARATOR);
                sb.Append(row.sbp.ToString(CultureInfo.InvariantCulture)).Append(SEPARATOR);
                sb.Append(row.dbp.ToString(CultureInfo.InvariantCulture)).Append(SEPARATOR);
                sb.Append(row.hr.ToString(CultureInfo.InvariantCulture)).Append("\n");
            }
            return sb.ToString();
        }
    }
}
