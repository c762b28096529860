/*
 * Writes an EDF recording under the device's external storage. Callers add signals with addSignal,
 * and addAnnotations builds the annotation signal from a list of events. writeFile then writes the
 * header text and places the interleaved sample bytes from getSignalBytes after it. The header
 * size in NumberOfBytes and the seek offset in writeFile both come from the same signal count.
 */
using System;
using System.Collections.Generic;
using PCLStorage;
using System.IO;
using Xamarin.Forms;
using System.Linq;
using System.Text;
using FileAccess = PCLStorage.FileAccess;
using System.Globalization;

namespace Nautilus
{
    public class EDFFile
    {
        public EDFHeader Header;
        public List<EDFAnnotation> Annotations;

        public EDFFile()
        {
            Header = new EDFHeader();
            Annotations = new List<EDFAnnotation>();
        }

        /// <summary>
        /// Being async void, the method returns to the caller at its first await and hands back no
        /// task to wait on. An existing file with the same name in the "edf" folder is replaced.
        /// </summary>
        public async void writeFile(string filename)
        {

            IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(DependencyService.Get<IFileHelper>().GetExternalFilePath(""));
            IFolder edfFolder = await rootFolder.CreateFolderAsync("edf", CreationCollisionOption.OpenIfExists);
            IFile file = await edfFolder.CreateFileAsync ( filename + ".edf", CreationCollisionOption.ReplaceExisting );

            await file.WriteAllTextAsync (Header.ToString());

            //append bytearray
            byte[] byteList = this.getSignalBytes().ToArray();

            // The header text was written first, so the sample bytes go after it on a second
            // stream. The offset matches the NumberOfBytes set by addSignal. For example, two
            // signals give 256 + 2 * 256 = 768.
            var stream = await file.OpenAsync(FileAccess.ReadAndWrite);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Seek(256 + this.Header.NumberOfSignalsInDataRecord * 256, SeekOrigin.Begin);
                writer.Write(byteList);
                writer.Flush();
            }
        }

        public void addSignal(EDFSignal signal_to_add)
        {
            this.Header.Signals.Add(signal_to_add);
            this.Header.NumberOfSignalsInDataRecord += 1;
            // Header size is 256 bytes plus 256 per signal, so it grows with each call.
            this.Header.NumberOfBytes = 256 + 256 * this.Header.Signals.Count;
        }

        public void addAnnotations(List<EDFAnnotation> annotations)
        {
            // The annotation text takes numSamples * 2 = 400 bytes, or as many more samples as a
            // longer text needs.
            int numSamples = 200;
            EDFSignal signal = new EDFSignal()
            {
                Label = "EDF Annotations",
                NumberOfSamplesPerDataRecord = numSamples,
                DigitalMinimum = -32768,
                DigitalMaximum = 32767,
                PhysicalMinimum = -32768,
                PhysicalMaximum = 32767
            };

            byte[] buffer = new byte[numSamples*2];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0x00;
            }

            string asString = "";
            // The three bytes are the EDF+ annotation separators: 0x00 ends an annotation list,
            // 0x14 ends a field, and 0x15 comes between onset and duration.
            byte[] tal = { 0x00, 0x14, 0x15 };
            // The first annotation list, "+0" followed by two 0x14 and a 0x00, gives this record
            // an onset of zero seconds.
            asString += "+0";
            asString += Encoding.UTF8.GetString(tal, 1, 1);
            asString += Encoding.UTF8.GetString(tal, 1, 1);
            asString += Encoding.UTF8.GetString(tal, 0, 1);
            foreach ( EDFAnnotation annotation in annotations)
            {
                asString += "+";
                // Forcing en-US makes fractional times use '.' whatever the device's locale is.
                asString += Convert.ToString(annotation.StartTime, new CultureInfo("en-US"));
                asString += Encoding.UTF8.GetString(tal, 2, 1);
                asString += Convert.ToString(annotation.Duration, new CultureInfo("en-US"));
                asString += Encoding.UTF8.GetString(tal, 1, 1);
                asString += annotation.Title;
                asString += Encoding.UTF8.GetString(tal, 1, 1);
                asString += Encoding.UTF8.GetString(tal, 0, 1);
            }

            byte[] data = Encoding.UTF8.GetBytes(asString);
            // The data is rounded up to an even length so it splits into whole 16-bit samples. For
            // example, 405 bytes of text become a 406-byte buffer, which is 203 samples. Text
            // shorter than 400 bytes leaves the buffer at 400, padded with zeros.
            Array.Resize(ref buffer, Math.Max(buffer.Length, data.Length + data.Length % 2));
            signal.NumberOfSamplesPerDataRecord = buffer.Length / 2;
            for (int i = 0; i < data.Length;i++)
            {
                buffer[i] = data[i];
            }

            List<ushort> ushortList = new List<ushort>();

            for ( int i = 0; i < buffer.Length/2; i++ )
            {
                // Each byte pair is read back in platform byte order. getSignalBytes uses the same
                // order, so the bytes reach the file as they were laid out here.
                ushortList.Add ( BitConverter.ToUInt16(buffer, i*2) );
            }

            signal.values = ushortList;
            
            this.addSignal(signal);
        }

        public List<byte> getSignalBytes()
        {
            List<byte> byteList = new List<byte>();

            byte[] byte_array = new byte[2];

            // Each record holds 200 samples of signal 0, then signal 1's samples per record (200
            // for ECG). Signal 0 needs at least NumberOfDataRecords * 200 values, or GetRange
            // throws; records past the end of signal 1 (annotations fill only the first) get
            // zeros. Three records of 200 and 200 give 3 * 400 * 2 = 2400 bytes.
            for (int index = 0; index < this.Header.NumberOfDataRecords; index++)
            {
                foreach (ushort i in this.Header.Signals[0].values.GetRange(index * 200, 200))
                {
                    // Each sample becomes two bytes in platform byte order, and the low-indexed
                    // byte is written first.
                    byte_array = BitConverter.GetBytes(i);
                    byteList.Add(byte_array[0]);
                    byteList.Add(byte_array[1]);
                }

                int count = this.Header.Signals[1].NumberOfSamplesPerDataRecord;
                // Skip and Take take this record's slice of signal 1. The zero array in Concat
                // pads the slice to count when the values run out.
                foreach (ushort i in this.Header.Signals[1].values.Skip(index * count).Concat(new ushort[count]).Take(count))
                {
                    byte_array = BitConverter.GetBytes(i);
                    byteList.Add(byte_array[0]);
                    byteList.Add(byte_array[1]);
                }
            }
            return byteList;
        }
    }
}
