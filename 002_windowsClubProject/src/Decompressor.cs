/*
 * Runs queued decoding jobs for binary band recordings and writes each decoded recording as a CSV
 * file. MK4decompress stores the file, output folder and type, and raises a flag. DecompressThread
 * polls that flag once a second and passes the job to DecompressCB08 or DecompressPB02. Both
 * decoders first strip the five leading bytes of every fixed-size block. They then walk
 * variable-length records in which control-bit pairs mark each channel as repeated, stepped by one
 * or sent as a raw byte. All calls share the static newData, lastData and compressedResult, so
 * only one decode can run at a time.
 */
using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace windowsClubProject
{
    /// <summary>
    /// One decoded record; each decoder rebuilds it field by field from the control bits and the
    /// values carried over from the previous record.
    /// </summary>
    public class SwimData
    {
        public int X;	
        public int Y; 
        public int Z;
        public int XG;
        public int YG;
        public int ZG;
        public int Batt;
        public int Temp;
        public int Cap;
        public int XM;
        public int YM;
        public int ZM;
        /// <summary>
        /// Bit set read after each record: bit 0 adds to the running lengths count, and bits 1 to 3
        /// become the push, inbound and detection columns.
        /// </summary>
        public byte Lane;
    }
    public class Decompressor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both decoders replace newData and lastData with fresh objects before they start, so no
        /// values carry over between files.
        /// </summary>
        public static SwimData newData = new SwimData();
        public static SwimData lastData = new SwimData();

        /// <summary>
        /// MK4decompress sets this flag and DecompressThread clears it after the decoder returns,
        /// even when the decoder caught an error; an unrecognised type string is dropped the same
        /// way.
        /// </summary>
        public static volatile bool decompressInProgress = false;
        /// <summary>
        /// Setting this event makes WaitOne return true, which ends the polling loop after the
        /// current pass.
        /// </summary>
        public static ManualResetEvent DecompressReset = new ManualResetEvent(false);

        private static string fileLocation;
        private static string outputFolder;
        private static string decompressType;
        /// <summary>
        /// Output of GetCompressedValue, meaningful only when that call returned false; every
        /// caller reads it straight away, before the next call overwrites it.
        /// </summary>
        public static int compressedResult = 0;

        /// <summary>
        /// Polling worker. It runs at most one job per pass, then waits for up to the timeout or
        /// until DecompressReset is set.
        /// </summary>
        public static void DecompressThread()
        {
            int timeout;
            do
            {
                timeout = 1000;
                if (decompressInProgress)
                {
                    // CB08 and CB08_Sync use 240-byte blocks. PB02_Heart reuses the CB08 record
                    // layout with 182-byte blocks and the heart-rate byte order for the three M
                    // fields. PB02 has its own single-control-byte layout.
                    if (decompressType == "CB08")
                    {
                        DecompressCB08(240, false, false);
                    }
                    else if (decompressType == "PB02")
                    {
                        DecompressPB02();
                    }
                    else if (decompressType == "PB02_Heart")
                    {
                        DecompressCB08(182, true, false);
                    }
                    else if (decompressType == "CB08_Sync")
                    {
                        DecompressCB08(240, false, true);
                    }

                    decompressInProgress = false;
                }

            } while (!DecompressReset.WaitOne(timeout));
            log.Info("Closing thread");

        }

        /// <summary>
        /// Queues a single job. There is only one slot, so a second call before the worker picks up
        /// the first one overwrites its file, folder and type.
        /// </summary>
        public static void MK4decompress(string fileLocationIn, string outputFolderIn, string type)
        {
            fileLocation = fileLocationIn;
            outputFolder = outputFolderIn;
            decompressType = type;
            // Raised last, so the worker never sees the flag before the job it announces.
            decompressInProgress = true;
        }

        /// <summary>
        /// size is the full block length including the five counter bytes. heartRateTest and
        /// syncTest choose how the three M fields are read and which CSV columns are written.
        /// </summary>
        public static void DecompressCB08(int size, bool heartRateTest, bool syncTest)
        {
            log.Info("**** CB08 Decompress ****");
            newData = new SwimData();
            lastData = new SwimData();
            StringBuilder sb = new StringBuilder();
            FileStream fs = null;
            string fileName = Path.GetFileName(fileLocation);

            log.Info(fileName);

            // Running total of records whose Lane bit 0 is set, written as the lengths column of
            // every later row.
            int pushoff = 0;

            try
            {
                fs = new FileStream(fileLocation, FileMode.Open, FileAccess.Read);
                // z is the next free index in dataRaw, i is the position inside the current block
                // and c is the block length.
                int z = 0;
                int c = size;
                int start = size;
                int i = 0;
                //this loop removes the block counter bytes
                byte[] dataRaw = new byte[fs.Length];
                log.Info("dataRaw[] size = " + dataRaw.Length.ToString());
                int result;
                // With size 240, block positions 0 to 4 are dropped and 5 to 239 are kept. Each
                // 240-byte block therefore gives 235 payload bytes, and i goes back to 0 when it
                // reaches c.
                while ((result = fs.ReadByte()) != -1)
                {
                    //as this is a streamed read I am removing the block counter bytes as I read them in
                    if (i > 4)
                    {
                        dataRaw[z] = Convert.ToByte(result);
                        z++;
                    }
                    i++;

                    if (i == c)
                    {
                        i = 0;
                    }
                }

                // dataRaw is sized to the whole file, but only its first z bytes are payload, so
                // the copy trims the tail.
                byte[] data = new byte[z];

                log.Info("data[] size = " + data.Length.ToString());
                c -= 5;
                // Decoding begins at index size minus 5, for example 235, so the payload of the
                // first block is never decoded.
                start -= 5;
                Array.Copy(dataRaw, data, z); //remove memory block space by copying to a new array

                // Trailing 0xFF bytes count as unwritten memory, so the record walk stops before
                // them.
                int lastByte = FindLastValidByte(data);
                log.Info("Last byte " + lastByte.ToString());
                string write = "";

                bool firstMark = false;
                bool setX = false;
                bool setY = false;
                bool setZ = false;
                bool setXg = false;
                bool setYg = false;
                bool setZg = false;
                bool setColumn = false;
                bool setBMC = false;
                bool setCap = false;
                bool setMag = false;
                bool setTag = false;
                i = start;
                // The longest record is 21 bytes: two control bytes, six raw bytes, four battery
                // and temperature bytes, two capacitance bytes, six M bytes and one tag byte. With
                // lastByte at most Length minus 2, this margin keeps every read, including data[i
                // + 1], inside the array.
                while (i < (lastByte - 32))
                {
                    // The flags are reset for every record because each record carries its own
                    // control bytes.
                    setX = false;
                    setY = false;
                    setZ = false;
                    setXg = false;
                    setYg = false;
                    setZg = false;
                    setColumn = false;
                    setBMC = false;
                    setCap = false;
                    setMag = false;
                    setTag = false;
                    write = "";

                    //First control byte
                    byte control1 = data[i];

                    // In control1, bit pairs 7/6, 5/4 and 3/2 cover X, Y and Z. Bit 1 means
                    // temperature and battery bytes follow, and bit 0 means capacitance bytes
                    // follow.
                    if (GetCompressedValue(control1, 7, lastData.X, 1) == true)
                    {
                        setX = true;
                    }
                    else
                    {
                        newData.X = compressedResult;
                    }

                    if (GetCompressedValue(control1, 5, lastData.Y, 1) == true)
                    {
                        setY = true;
                    }
                    else
                    {
                        newData.Y = compressedResult;
                    }

                    if (GetCompressedValue(control1, 3, lastData.Z, 1) == true)
                    {
                        setZ = true;
                    }
                    else
                    {
                        newData.Z = compressedResult;
                    }

                    if (CommonFunctions.GetBit(control1, 1) == true)
                    {
                        setBMC = true;
                    }
                    else
                    {
                        // With the flag clear, the values are carried over from the previous
                        // record unchanged.
                        newData.Batt = lastData.Batt;
                        newData.Temp = lastData.Temp;
                    }

                    if (CommonFunctions.GetBit(control1, 0) == true)
                    {
                        setCap = true;
                    }
                    else
                    {
                        newData.Cap = lastData.Cap;
                    }

                    //Second control byte
                    i++;
                    byte control2 = data[i];

                    // control2 uses the same pair positions for XG, YG and ZG. Its bit 1 means M
                    // bytes follow and its bit 0 means a tag byte follows.
                    if (GetCompressedValue(control2, 7, lastData.XG, 1) == true)
                    {
                        setXg = true;
                    }
                    else
                    {
                        newData.XG = compressedResult;
                    }

                    if (GetCompressedValue(control2, 5, lastData.YG, 1) == true)
                    {
                        setYg = true;
                    }
                    else
                    {
                        newData.YG = compressedResult;
                    }

                    if (GetCompressedValue(control2, 3, lastData.ZG, 1) == true)
                    {
                        setZg = true;
                    }
                    else
                    {
                        newData.ZG = compressedResult;
                    }

                    if (CommonFunctions.GetBit(control2, 1) == true)
                    {
                        setMag = true;
                    }
                    else
                    {
                        newData.XM = lastData.XM;
                        newData.YM = lastData.YM;
                        newData.ZM = lastData.ZM;
                    }

                    if (CommonFunctions.GetBit(control2, 0) == true)
                    {
                        setTag = true;
                    }
                    else
                    {
                        // Lane is not carried over, so its event bits apply only to records that
                        // contain a tag byte.
                        newData.Lane = 0;
                    }


                    // Raw bytes follow the control bytes in a fixed order: X, Y, Z, XG, YG, ZG,
                    // then temperature, battery, capacitance, M and tag. Reordering these blocks
                    // would misalign every later record.
                    if (setX == true)
                    {
                        i++;
                        // The raw byte is stored unsigned, so 0xF0 becomes 240, not -16.
                        newData.X = data[i];
                    }

                    if (setY == true)
                    {
                        i++;
                        newData.Y = data[i];
                    }

                    if (setZ == true)
                    {
                        i++;
                        newData.Z = data[i];
                    }

                    if (setXg == true)
                    {
                        i++;
                        newData.XG = data[i];
                    }

                    if (setYg == true)
                    {
                        i++;
                        newData.YG = data[i];
                    }

                    if (setZg == true)
                    {
                        i++;
                        newData.ZG = data[i];
                    }

                    if (setBMC == true)
                    {
                        i++;
                        // Signed big-endian pair: the sbyte cast sign-extends the high byte, so
                        // bytes 0xFF 0x38 give -256 | 0x38 = -200. Temperature comes before
                        // battery in the stream.
                        newData.Temp = (sbyte)data[i] << 8 | data[i + 1];
                        i += 2;
                        newData.Batt = (sbyte)data[i] << 8 | data[i + 1];
                        i++;
                    }

                    if (setCap == true)
                    {
                        i++;
                        // Capacitance is unsigned big-endian, so bytes 0x01 0x02 give 258.
                        newData.Cap = data[i] << 8 | data[i + 1];
                        i++;
                    }

                    if (setMag == true)
                    {
                        if (heartRateTest == true)
                        {
                            i++;
                            // Heart-rate layout: unsigned big-endian pairs.
                            newData.XM = data[i] << 8 | data[i + 1];
                            i += 2;
                            newData.YM = data[i] << 8 | data[i + 1];
                            i += 2;
                            newData.ZM = data[i] << 8 | data[i + 1];
                            i++;
                        }
                        else if (syncTest == true)
                        {
                            i++;

                            // Sync layout: little-endian pairs, so bytes 0x34 0x12 give 0x1234 =
                            // 4660.
                            newData.XM = data[i + 1] << 8 | data[i];
                            i += 2;
                            newData.YM = data[i + 1] << 8 | data[i];
                            i += 2;
                            newData.ZM = data[i + 1] << 8 | data[i];
                            i++;

                        }
                        else
                        {
                            i++;
                            // Default layout: signed big-endian pairs, the same as battery and
                            // temperature.
                            newData.XM = (sbyte)data[i] << 8 | data[i + 1];
                            i += 2;
                            newData.YM = (sbyte)data[i] << 8 | data[i + 1];
                            i += 2;
                            newData.ZM = (sbyte)data[i] << 8 | data[i + 1];
                            i++;
                        }
                    }

                    if (setTag == true)
                    {
                        i++;
                        newData.Lane = data[i];
                    }
                    // Each branch leaves i on the last byte it used, so this step moves i onto the
                    // next record's first control byte.
                    i++;

                    int push = 0;
                    int inbound = 0;
                    int detect = 0;

                    if (CommonFunctions.GetBit(newData.Lane, 0))
                    {
                        pushoff++;
                    }

                    if (CommonFunctions.GetBit(newData.Lane, 1))
                    {
                        push = 1;
                    }
                    if (CommonFunctions.GetBit(newData.Lane, 2))
                    {
                        inbound = 1;
                    }
                    if (CommonFunctions.GetBit(newData.Lane, 3))
                    {
                        detect = 1;
                    }


                    double temperatureConvertedC = CommonFunctions.ConvertToDegreesCFull(newData.Temp);
                    double batteryVoltage = CommonFunctions.ConvertToVoltageNRF52(newData.Batt, 0.5);

                    if (syncTest == true)
                    {
                        // The three M fields form the time column, so XM=1, YM=2, ZM=3 give 1 +
                        // 512 + 196608 = 197121.
                        long time = newData.XM + 256 * newData.YM + 65536 * newData.ZM;

                        write = (time).ToString() + "," + (newData.X).ToString() + "," + (newData.Y).ToString() + "," + (newData.Z).ToString() + "," + (newData.XG).ToString() + "," + (newData.YG).ToString() + "," + (newData.ZG).ToString() + "," + (newData.Cap).ToString() + "," + batteryVoltage.ToString("0.00", CultureInfo.InvariantCulture) + "," + temperatureConvertedC.ToString("0.00", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        write = (newData.X).ToString() + "," + (newData.Y).ToString() + "," + (newData.Z).ToString() + "," + (newData.XG).ToString() + "," + (newData.YG).ToString() + "," + (newData.ZG).ToString() + "," + (newData.XM).ToString() + "," + (newData.YM).ToString() + "," + (newData.ZM).ToString() + "," + (newData.Cap).ToString() + "," + batteryVoltage.ToString("0.00", CultureInfo.InvariantCulture) + "," + temperatureConvertedC.ToString("0.00", CultureInfo.InvariantCulture) + "," + (pushoff).ToString() + "," + push.ToString() + "," + (inbound).ToString() + "," + (detect).ToString();
                    }
                    // After this assignment both names point to the same object, so the values
                    // "from the previous record" are whatever newData's fields hold, and the
                    // carry-over copies above are no-ops.
                    lastData = newData;
                    // The first decoded record only triggers the header line; its own data row is
                    // never written.
                    if (firstMark == false)
                    {
                        if (syncTest == true)
                        {
                            sb.AppendLine("time,x,y,z,xg,yg,zg,cap,batt,temp");
                        }
                        else
                        {
                            sb.AppendLine("x,y,z,xg,yg,zg,xm,ym,zm,cap,batt,temp,lengths,push off, inbound, detection");
                        }
                        firstMark = true;
                    }
                    else
                    {
                        sb.AppendLine(write);
                    }
                    write = "";

                }


                // The file is written only once decoding finishes, so any exception caught below
                // leaves no CSV behind.
                File.WriteAllText(outputFolder + "/" + fileName + ".csv", sb.ToString());


            }
            catch (Exception ex)
            {
                log.Error("Error reading bin file " + ex);
            }
            finally
            {
                // The stream is closed whether or not decoding succeeded.
                fs?.Close();
            }
        }

        /// <summary>
        /// PB02 layout: 182-byte blocks, one control byte per record, X, Y and Z in bit pairs 5/4,
        /// 3/2 and 1/0, and bit 6 meaning two battery bytes follow. Bit 7 is never read.
        /// </summary>
        public static void DecompressPB02()
        {
            log.Info("**** PB02 Decompress ****");
            newData = new SwimData();
            lastData = new SwimData();
            StringBuilder sb = new StringBuilder();
            FileStream fs = null;

            try
            {
                fs = new FileStream(fileLocation, FileMode.Open, FileAccess.Read);
                int z = 0;
                int c = 182;
                int i = 0;
                //this loop removes the block counter bytes
                byte[] dataRaw = new byte[fs.Length];
                log.Info("dataRaw[] size = " + dataRaw.Length.ToString());
                int result;
                while ((result = fs.ReadByte()) != -1)
                {
                    //as this is a streamed read I am removing the block counter bytes as I read them in
                    if (i > 4)
                    {
                        dataRaw[z] = Convert.ToByte(result);
                        z++;
                    }
                    i++;

                    if (i == c)
                    {
                        i = 0;
                    }
                }
                byte[] data = new byte[z];
                log.Info("data[] size = " + data.Length.ToString());
                c = 177;
                // 177 is 182 minus the five counter bytes, so decoding again starts after the
                // first block's payload.
                int start = 177;
                Array.Copy(dataRaw, data, z); //remove memory block space by copying to a new array

                int lastByte = FindLastValidByte(data);
                log.Info("Last byte " + lastByte.ToString());
                string write = "";

                bool firstMark = false;
                bool setX = false;
                bool setY = false;
                bool setZ = false;
                bool setBatt = false;
                i = 0;
                i = start;
                // The longest record is six bytes: the control byte, three raw bytes and two
                // battery bytes. A file that ends without 0xFF bytes has its last valid byte near
                // the end, so the walk also stops where a full record no longer fits.
                while (i < lastByte && i < data.Length - 5)
                {
                    setX = false;
                    setY = false;
                    setZ = false;
                    setBatt = false;
                    write = "";

                    //First control byte
                    byte control1 = data[i];

                    if (GetCompressedValue(control1, 5, lastData.X, 1) == true)
                    {
                        setX = true;
                    }
                    else
                    {
                        newData.X = compressedResult;
                    }

                    if (GetCompressedValue(control1, 3, lastData.Y, 1) == true)
                    {
                        setY = true;
                    }
                    else
                    {
                        newData.Y = compressedResult;
                    }

                    if (GetCompressedValue(control1, 1, lastData.Z, 1) == true)
                    {
                        setZ = true;
                    }
                    else
                    {
                        newData.Z = compressedResult;
                    }

                    if (CommonFunctions.GetBit(control1, 6) == true)
                    {
                        setBatt = true;
                    }
                    else
                    {
                        // Without the flag, battery is carried over; the three axes follow the
                        // same repeat, step or raw-byte rule as in CB08.
                        newData.Batt = lastData.Batt;
                    }


                    if (setX == true)
                    {
                        i++;
                        newData.X = data[i];
                    }

                    if (setY == true)
                    {
                        i++;
                        newData.Y = data[i];
                    }

                    if (setZ == true)
                    {
                        i++;
                        newData.Z = data[i];
                    }

                    if (setBatt == true)
                    {
                        i++;
                        // Signed big-endian pair, read in the same way as CB08 battery.
                        newData.Batt = ((sbyte)data[i] << 8) | (data[i + 1]);
                        i++;
                    }

                    i++;

                    double batteryVoltage = CommonFunctions.ConvertToVoltageNRF52(newData.Batt, 0.5);

                    write =  (newData.X).ToString() + "," + (newData.Y).ToString() + "," + (newData.Z).ToString() + "," + batteryVoltage.ToString("0.00", CultureInfo.InvariantCulture);

                    lastData = newData;
                    // As in CB08, the first record produces only the header line.
                    if (firstMark == false)
                    {
                        sb.AppendLine("x,y,z,batt");
                        firstMark = true;
                    }
                    else
                    {
                        sb.AppendLine(write);
                    }
                    write = "";

                }

                // As in CB08, the output is named after the input file.
                File.WriteAllText(outputFolder + "/" + Path.GetFileName(fileLocation) + ".csv", sb.ToString());

            }
            catch (Exception ex)
            {
                log.Error("Error reading bin file " + ex);
            }
            finally
            {
                fs?.Close();
            }
        }

        /// <summary>
        /// Reads the pair GetBit(control, pos) and GetBit(control, pos - 1). true/true repeats
        /// previous, false/true gives previous plus diff, and true/false gives previous minus diff.
        /// For example, with previous 100 and diff 1 these give 100, 101 and 99. false/false
        /// returns true to tell the caller that a raw byte follows, and compressedResult is then
        /// left untouched.
        /// </summary>
        private static bool GetCompressedValue(byte control, int pos, int previous, int diff)
        {
            bool result = false;
            bool controlbit = CommonFunctions.GetBit(control, pos);
            bool controlbitNext = CommonFunctions.GetBit(control, (pos - 1));
            if ((controlbit == true) && (controlbitNext == true))
            {
                compressedResult = previous;
            }
            else if ((controlbit == false) && (controlbitNext == true))
            {
                compressedResult = (previous + diff);
            }
            else if ((controlbit == true) && (controlbitNext == false))
            {
                compressedResult = (previous - diff);
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Scans backwards from the second-to-last index and returns the first index that does not
        /// hold 0xFF. For a 10-byte array ending 0x12, 0xFF, 0xFF, it checks index 8, then returns
        /// 7. The last element and index 0 are never examined. The result is 0 when everything
        /// checked is 0xFF, which makes both decode loops run zero times.
        /// </summary>
        public static int FindLastValidByte(byte[] array)
        {
            int lastByte = 0;
            for (int z = (array.Length - 2); z > 0; z--)
            {
                if (array[z] != 0xFF)
                {
                    lastByte = z;
                    break;
                }
            }
            return lastByte;
        }
    }
}
