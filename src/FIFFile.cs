/*
 * Writes a FIF file into the same "edf" folder that EDFFile uses. Signals are registered with
 * addSignal, which keeps the header byte count at 256 plus 128 per signal. getSignalBytes builds
 * the data block. A signal with NumberOfBytes of zero starts a group, and the signals after it, up
 * to the next such signal, are written beside it sample by sample. The block is framed by an
 * opening and a closing record with control byte 128. writeFile writes the header text, then seeks
 * past it and writes that block.
 */
using System;
using System.Collections.Generic;
using PCLStorage;
using System.IO;
using Xamarin.Forms;
using System.Linq;
using System.Text;
using FileAccess = PCLStorage.FileAccess;

namespace Nautilus
{
    public class FIFFile
    {
        public FIFHeader Header;
        public List<FIFEvent> Events;

        public FIFFile()
        {
            Header = new FIFHeader();
            Events = new List<FIFEvent>();
        }

        public async void writeFile(string filename)
        {
            IFolder rootFolder = await FileSystem.Current.GetFolderFromPathAsync(DependencyService.Get<IFileHelper>().GetExternalFilePath(""));
            IFolder edfFolder = await rootFolder.CreateFolderAsync("edf", CreationCollisionOption.OpenIfExists);
            IFile file = await edfFolder.CreateFileAsync(filename + ".fif", CreationCollisionOption.ReplaceExisting);

            await file.WriteAllTextAsync(Header.ToString());

            byte[] byteList = this.getSignalBytes().ToArray();

            var stream = await file.OpenAsync(FileAccess.ReadAndWrite);
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // The seek offset equals the NumberOfBytes that addSignal keeps, for example 256 +
                // 3 * 128 = 640 for three signals.
                writer.Seek(256 + this.Header.NumberOfSignals * 128, SeekOrigin.Begin);
                writer.Write(byteList);
                writer.Flush();
            }
        }

        public void addSignal(FIFSignal signal_to_add)
        {
            this.Header.Signals.Add(signal_to_add);
            this.Header.NumberOfSignals += 1;
            this.Header.NumberOfBytes = 256 + 128 * this.Header.Signals.Count;
        }

        public List<byte> getSignalBytes()
        {
            List<byte> byteList = new List<byte>();

            byte[] byte_array = new byte[4];

            // This collects the indices of signals whose NumberOfBytes is zero; each one leads a
            // group. For example, widths [0,4,0,2,2] give leaders [0,2].
            List<int> signalIndecies = new List<int>();
            for (int index = 0; index < this.Header.Signals.Count; index ++)
            {
                if ( this.Header.Signals[index].NumberOfBytes == 0)
                {
                    signalIndecies.Add(index);
                }
            }

            // The opening record holds control byte 128 and then four bytes each from the first
            // values of signals 0 and 1. Both signals must have at least two values, because the
            // closing record reads index 1.
            byteList.Add(128);
            byte_array = BitConverter.GetBytes(this.Header.Signals[0].values[0]);
            byteList.Add(byte_array[0]);
            byteList.Add(byte_array[1]);
            byteList.Add(byte_array[2]);
            byteList.Add(byte_array[3]);
            byte_array = BitConverter.GetBytes(this.Header.Signals[1].values[0]);
            byteList.Add(byte_array[0]);
            byteList.Add(byte_array[1]);
            byteList.Add(byte_array[2]);
            byteList.Add(byte_array[3]);



            // The loop starts at 1, so the group led by the first zero-width signal is never
            // written in the loop. Each later group gets its own control byte, 128 + i.
            for ( int i = 1; i < signalIndecies.Count; i++)
            {
                int signalCount = this.Header.Signals[signalIndecies[i]].values.Count;
                int controlByte = 128 + i;

                for (int count = 0; count < signalCount; count++)
                {
                    byteList.Add((byte)controlByte);
                    byte_array = BitConverter.GetBytes(this.Header.Signals[signalIndecies[i]].values[count]);
                    byteList.Add(byte_array[0]);
                    byteList.Add(byte_array[1]);

                    // The leader's value takes two bytes, or four when its mode is "abs".
                    if ( this.Header.Signals[signalIndecies[i]].MissingValueOrTimeMode == "abs")
                    {
                        byteList.Add(byte_array[2]);
                        byteList.Add(byte_array[3]);
                    }

                    int stopCounter = 0;
                    // A group runs up to the next leader, or up to the end of the signals for the
                    // last group. For leaders [0,2] among five signals, group 1 covers signals 3
                    // and 4.
                    if ( i == ( signalIndecies.Count - 1) )
                    {
                        stopCounter = this.Header.NumberOfSignals;
                    }
                    else
                    {
                        stopCounter = signalIndecies[i + 1];
                    }
                    for (int index = signalIndecies[i] + 1; index < stopCounter; index++)
                    {
                        // Each follower must have at least as many values as its leader, and its
                        // NumberOfBytes sets how many low-order bytes are kept.
                        byte_array = BitConverter.GetBytes(this.Header.Signals[index].values[count]);
                        for (int b = 0; b < this.Header.Signals[index].NumberOfBytes; b++)
                        {
                            byteList.Add(byte_array[b]);
                        }
                    }
                }
            }

            

            // The closing record repeats the opening layout with each signal's second value.
            byteList.Add(128);
            byte_array = BitConverter.GetBytes(this.Header.Signals[0].values[1]);
            byteList.Add(byte_array[0]);
            byteList.Add(byte_array[1]);
            byteList.Add(byte_array[2]);
            byteList.Add(byte_array[3]);
            byte_array = BitConverter.GetBytes(this.Header.Signals[1].values[1]);
            byteList.Add(byte_array[0]);
            byteList.Add(byte_array[1]);
            byteList.Add(byte_array[2]);
            byteList.Add(byte_array[3]);


            return byteList;
        }
    }
}
