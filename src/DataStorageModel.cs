/*
 * Holds the state of one recording session and, when recording stops, writes it out as two files:
 * an EDF file of raw ECG and pulse samples and a FIF file of derived values. The constructor
 * subscribes to the BLE communicator's health-parameter and ECG/pulse events, and while
 * IsRecording is set those handlers append to the buffer lists. startRec clears the buffers and
 * fixes the packet index that all later times are measured from. Within a recording, startRM and
 * stopRM mark measurement periods as FIF events, and stopRM starts a 90-second countdown that the
 * one-second timer drives. stopRec asks for confirmation, closes any open period, builds both
 * headers and calls saveEDFFile, then saveFIFFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace Nautilus
{
    public class DataStorageModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Buffers for the current recording, filled by the event handlers and the set*Event
        /// methods and emptied by startRec. calculations_fif reuses the Calibration type for values
        /// computed at the end of a period.
        /// </summary>
        public List<HealthParams_t> healthParams_fif = new List<HealthParams_t>();
        public List<ushort> ecg_edf = new List<ushort>();
        public List<ushort> pulse_edf = new List<ushort>();
        public List<Calibration> calibrations_fif = new List<Calibration>();
        public List<Calibration> calculations_fif = new List<Calibration>();
        /// <summary>
        /// Starts as the inverse of isRecording, and the IsRecording setter keeps the two that way
        /// so bindings can use either flag.
        /// </summary>
        bool isNotRecording = true;
        bool isRecording = false;
        public bool IsRecording
        {
            get { return isRecording; }
            set
            {
                // The equality guard means a change notification is raised only on a real change.
                // Setting IsRecording to true twice notifies once.
                if (isRecording == value) return;
                isRecording = value;
                // IsNotRecording is updated through its property so that both flags raise their
                // own PropertyChanged.
                IsNotRecording = !isRecording;
                OnPropertyChanged("IsRecording");
            }
        }
        public bool IsNotRecording
        {
            get { return isNotRecording; }
            set
            {
                if (isNotRecording == value) return;
                isNotRecording = value;
                OnPropertyChanged("IsNotRecording");
            }
        }
        /// <summary>
        /// When set, the countdown after a measurement period is running. stopRM and stopRMwithBP
        /// set it, and OnTimerTick, startRM and stopRec clear it.
        /// </summary>
        public bool isWaiting = false;
        string strSeconds = "0 s";
        public string StrSeconds
        {
            get { return strSeconds; }
            set
            {
                if (strSeconds == value) return;
                strSeconds = value;
                OnPropertyChanged("StrSeconds");
            }
        }
        string time = "";
        public string Time
        {
            get { return time; }
            set
            {
                if (time == value) return;
                time = value;
                OnPropertyChanged("Time");
            }
        }
        bool startRMenabled = false;
        public bool StartRMEnabled
        {
            get { return startRMenabled; }
            set
            {
                if (startRMenabled == value) return;
                startRMenabled = value;
                OnPropertyChanged("StartRMEnabled");
            }
        }
        bool stopRMenabled = false;
        public bool StopRMEnabled
        {
            get { return stopRMenabled; }
            set
            {
                if (stopRMenabled == value) return;
                stopRMenabled = value;
                OnPropertyChanged("StopRMEnabled");
            }
        }
        double seconds = 0;
        public double SliderSeconds
        {
            get { return seconds; }
            set
            {
                if (seconds == value) return;
                seconds = value;
                OnPropertyChanged("SliderSeconds");
            }
        }
        string stopRMTime = "";
        public string StopRMTime
        {
            get { return stopRMTime; }
            set
            {
                if (stopRMTime == value) return;
                stopRMTime = value;
                OnPropertyChanged("StopRMTime");
            }
        }
        string stopRMBP = "";
        public string StopRMBP
        {
            get { return stopRMBP; }
            set
            {
                if (stopRMBP == value) return;
                stopRMBP = value;
                OnPropertyChanged("StopRMBP");
            }
        }

        /// <summary>
        /// Wall-clock bounds of the recording. They become the headers' start time and the file
        /// names, and their difference becomes the apptime signal.
        /// </summary>
        public DateTime startRecDatetime;
        public DateTime stopRecDatetime;
        /// <summary>
        /// Baseline packet index. Every elapsed time is (current index − this) × 20 ms. A value of
        /// 0 is also read by EcgPulseUpdated as "not yet known".
        /// </summary>
        public uint ecgPulseIndexOnStart = 0;
        public uint ecgPulseIndexOnStop = 0;
        public int rmCounter = 1;

        public EDFFile edfFile = new EDFFile();
        public FIFFile fifFile = new FIFFile();

        const int REFRESH_TIME = 1000; // in ms
        const int DURATION_SHORT = 90; // short recording duration in seconds
        const int DURATION_LONG = 600; // long recording duration in seconds

        public DataStorageModel()
        {
            // Returning true from OnTimerTick keeps this Xamarin timer repeating every second for
            // the lifetime of the app, whether or not anything is being recorded.
            Device.StartTimer (TimeSpan.FromMilliseconds(REFRESH_TIME), OnTimerTick);
            // Requires App.bleViewModel and its nautilusCom to exist before this model is
            // constructed.
            App.bleViewModel.nautilusCom.HealthParamsUpdated += HealthParamsUpdated;
            App.bleViewModel.nautilusCom.EcgPulseUpdated += EcgPulseUpdated;
        }

        bool OnTimerTick()
        {
            // Refreshes the displayed clock on every tick, independent of the recording state.
            Time = DateTime.Now.ToString("HH:mm:ss");
            if (isWaiting == true)
            {
                // Each tick while waiting adds one second and shows the remaining time. After 30
                // ticks the slider is 30 and StrSeconds reads "60 s".
                SliderSeconds = SliderSeconds + 1;
                StrSeconds = (DURATION_SHORT - (int) SliderSeconds).ToString() + " s";
                // Once 90 ticks have passed, the countdown stops by clearing isWaiting on
                // App.dataModel, so further ticks only update Time.
                if (SliderSeconds == DURATION_SHORT)
                {
                    App.dataModel.isWaiting = false;
                }
            }
            return true;
        }

        public void HealthParamsUpdated(object sender, HealthParamsUpdatedEventArgs args)
        {
			// Readings with an rTime of 0 are ignored both for the user's measurement history and
			// for the recording buffer.
			if(App.bleViewModel.currentUser != null && App.bleViewModel.currentUser.measurements != null && args.healthParams.rTime != 0)
			{
                // The reading is added to the user's in-memory list first, and the element saved
                // to the database is the last one in that list, which is the one just added.
                App.bleViewModel.currentUser.measurements.Add(new Measurement(App.bleViewModel.currentUser.ID, args.healthParams, DateTime.Now));
				if (Settings.Logging)
				{App.Database.SaveMeasurementAsync(App.bleViewModel.currentUser.measurements[App.bleViewModel.currentUser.measurements.Count-1]);}
            }
            // Health parameters are buffered only while recording. saveFIFFile later drops any
            // whose rTime falls before the recording's start index.
            if (isRecording == true && args.healthParams.rTime != 0)
            {
                healthParams_fif.Add(args.healthParams);
            }
        }

        public void EcgPulseUpdated(object sender, EcgPulseUpdatedEventArgs args)
        {
            if (isRecording == true)
            {
                // If startRec read an index of 0, the baseline is taken on the first sample event
                // instead, as one less than the index read at this moment.
                if (ecgPulseIndexOnStart == 0)
                {
                    ecgPulseIndexOnStart = App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex - 1;
                }

                // Each event carries four ECG and four pulse samples, which are appended in order
                // to their own lists. At one event per 20 ms index step this gives the 200 samples
                // per second that the EDF signals declare.
                ecg_edf.Add(args.ecg1);
                ecg_edf.Add(args.ecg2);
                ecg_edf.Add(args.ecg3);
                ecg_edf.Add(args.ecg4);
                pulse_edf.Add(args.pulse1);
                pulse_edf.Add(args.pulse2);
                pulse_edf.Add(args.pulse3);
                pulse_edf.Add(args.pulse4);
            }
        }

        public void startRec()
        {
            // A recording needs a selected user, because both save methods read the user's name
            // and sex.
            if (App.bleViewModel.currentUser != null)
            {
                IsRecording = true;
                startRecDatetime = DateTime.Now;
                // Fixes the baseline before any buffering, so that elapsed times for events,
                // calibrations and health parameters are all measured from here.
                ecgPulseIndexOnStart = App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex;
                StartRMEnabled = true;
                // Clears everything the previous recording left behind, including the EDF
                // annotations and FIF events held by the file objects. The EDF and FIF file
                // objects themselves are reused.
                ecg_edf.Clear();
                pulse_edf.Clear();
                healthParams_fif.Clear();
                edfFile.Annotations.Clear();
                calibrations_fif.Clear();
                calculations_fif.Clear();
                fifFile.Events.Clear();
                App.bleViewModel.nautilusCom.resetHealthParams();
                Acr.UserDialogs.UserDialogs.Instance.Toast(AppResources.startRecording);
            }
            else
            {
                Acr.UserDialogs.UserDialogs.Instance.Alert(AppResources.pleaseChooseUser, AppResources.Warning, AppResources.OK);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. The stop and the file writing happen only after
        /// the user confirms the dialog.
        /// </summary>
        public async void stopRec()
        {
            bool answer = await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(AppResources.Warning_stopRecording, AppResources.Warning, AppResources.yes, AppResources.no);
            if(answer == true)
            {
                // An open measurement period is closed first, so its stop event and median
                // calculation are included before the files are built.
                if (StopRMEnabled == true)
                {
                    stopRM();
                }
                IsRecording = false;
                stopRecDatetime = DateTime.Now;
                // The stop index gives the system_time span in saveFIFFile as (stop − start) × 20
                // ms.
                ecgPulseIndexOnStop = App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex;
                isWaiting = false;
                StartRMEnabled = false;
                StopRMEnabled = false;
                Acr.UserDialogs.UserDialogs.Instance.Toast(AppResources.stopRecording);

                // Fresh headers are built on each stop with the recording's start time. The save
                // methods then fill in the patient and equipment fields.
                EDFHeader edfHeader = new EDFHeader();
                edfHeader.StartDateTime = startRecDatetime;
                App.dataModel.edfFile.Header = edfHeader;
                saveEDFFile();

                FIFHeader fifHeader = new FIFHeader ();
                fifHeader.StartDateTime = startRecDatetime;
                App.dataModel.fifFile.Header = fifHeader;
                saveFIFFile();
            }
        }

        public void startRM()
        {
            // Starting a period cancels any running countdown and swaps which of the two buttons
            // is enabled.
            isWaiting = false;
            StartRMEnabled = false;
            StopRMEnabled = true;
            setFIFEvent (FIFEvent.eventCode.startRM);
            // Resets the countdown slider so the next stopRM begins counting from 0.
            SliderSeconds = 0;
        }

        public void stopRM()
        {
            // Starts the 90-second countdown that OnTimerTick advances.
            isWaiting = true;
            StartRMEnabled = true;
            StopRMEnabled = false;
            StopRMTime = DateTime.Now.ToString("HH:mm:ss");
            SliderSeconds = 0;
            // The median comes from NautilusCalc. It is stored both as a calculation entry, timed
            // at this moment, and as the "sys / dia" display text.
            BloodPressure bpMedian = NautilusCalc.GetMedianBP(20);
            setFIFEvent (FIFEvent.eventCode.stopRM);
            setCalculationEvent(bpMedian.systolic, bpMedian.diastolic);
            StopRMBP = bpMedian.systolic + " / " + bpMedian.diastolic;
        }

        /// <summary>
        /// Same as stopRM, but the caller supplies the blood pressure. It is only displayed and no
        /// calculation entry is added to calculations_fif.
        /// </summary>
        public void stopRMwithBP (BloodPressure bpMedian)
        {
            isWaiting = true;
            StartRMEnabled = true;
            StopRMEnabled = false;
            setFIFEvent (FIFEvent.eventCode.stopRM);
            StopRMTime = DateTime.Now.ToString("HH:mm:ss");
            SliderSeconds = 0;
            StopRMBP = bpMedian.systolic + " / " + bpMedian.diastolic;
        }

        public void setCalibrationEvent (int sbp, int dbp)
        {
            // Elapsed time in ms since the recording baseline. With a start index of 1000 and a
            // current index of 1450, this is 450 × 20 = 9000 ms. The int pressures are cast to
            // uint for storage.
            uint elapsedTime = (App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex - ecgPulseIndexOnStart) * 20;
            calibrations_fif.Add (new Calibration (elapsedTime, (uint) sbp, (uint) dbp));
        }

        public void setCalculationEvent (int sbp, int dbp)
        {
            // Same time base as setCalibrationEvent, so calculated and calibration values line up
            // on one timeline in the FIF file.
            uint elapsedTime = (App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex - ecgPulseIndexOnStart) * 20;
            calculations_fif.Add (new Calibration (elapsedTime, (uint) sbp, (uint) dbp));
        }

        public void setFIFEvent (FIFEvent.eventCode eventcode)
        {
            // The event stores its start time together with the code. saveFIFFile later splits
            // these into the procevent_time and procevent_code columns.
            uint elapsedTime = (App.bleViewModel.nautilusCom.lastReceivedEcgPulsePacketIndex - ecgPulseIndexOnStart) * 20;
            fifFile.Events.Add (new FIFEvent(elapsedTime, eventcode));
        }

        private void saveEDFFile()
        {
            string sex = "";
            // A sex value of 1 maps to "M" and any other value maps to "F".
            if (App.bleViewModel.currentUser.sex == 1)
            {
                sex = "M";
            }
            else
            {
                sex = "F";
            }

            // Relies on currentUser still being set. It was checked in startRec but not re-checked
            // here.
            edfFile.Header.PatientIdentification = new EDFLocalPatientIdentification(App.bleViewModel.currentUser.username, sex);
            // "X" is the EDF+ marker for an unknown subfield.
            edfFile.Header.RecordingIdentification.RecordingCode = "X ";
            edfFile.Header.RecordingIdentification.RecordingTechnician = "X ";
            edfFile.Header.RecordingIdentification.RecordingEquipment = "X NautilusApp_" + AppResources._VERSION;


            EDFSignal p = new EDFSignal();
            p.NumberOfSamplesPerDataRecord = 200;
            p.Label = "pulse_finger";
            p.IndexNumber = 0;
            p.DigitalMinimum = 0;
            // The digital and physical ranges are identical (0 to 16383, a 14-bit range), so each
            // stored sample equals its physical value.
            p.DigitalMaximum = 16383;
            p.PhysicalMinimum = 0;
            p.PhysicalMaximum = 16383;
            // The signals hold the same list objects, not copies, until the next startRec clears
            // them.
            p.values = pulse_edf;

            EDFSignal e = new EDFSignal();
            e.NumberOfSamplesPerDataRecord = 200;
            e.Label = "ECG";
            e.IndexNumber = 1;
            e.DigitalMinimum = 0;
            e.DigitalMaximum = 16383;
            e.PhysicalMinimum = 0;
            e.PhysicalMaximum = 16383;
            e.PhysicalDimension = "mV";
            e.values = ecg_edf;

            edfFile.addSignal(p);
            edfFile.addSignal(e);

            // Integer division: 1050 pulse samples at 200 per record give 5 records, so a trailing
            // partial second is not counted in the header.
            edfFile.Header.NumberOfDataRecords = edfFile.Header.Signals[0].values.Count / edfFile.Header.Signals[0].NumberOfSamplesPerDataRecord;
            // Each data record covers one second, which matches the 200 samples per record
            // declared above.
            edfFile.Header.DurationOfDataRecordInSeconds = 1f;

            // The EDF and FIF files share this base name, user plus start time, so the two files
            // of one recording pair up.
            string filename = App.bleViewModel.currentUser.username + "_" + startRecDatetime.ToString("yyyy-MM-dd_HH-mm-ss");
            edfFile.writeFile (filename);
        }

        private void saveFIFFile ()
        {
            // Builds parallel column lists. Each health reading, event, calibration or calculation
            // adds one entry at the same position in every list of its group.
            List<uint> rTimeList = new List<uint>();
            List<uint> sbpList = new List<uint>();
            List<uint> dbpList = new List<uint>();
            List<uint> hrList = new List<uint>();
            List<uint> vagaltoneList = new List<uint>();
            List<uint> sdnnList = new List<uint>();
            List<uint> artelastList = new List<uint>();
            List<uint> pwvList = new List<uint>();
            List<uint> pwaList = new List<uint>();
            List<uint> procevtimeList = new List<uint>();
            List<uint> proceventList = new List<uint>();
            List<uint> calibrTimeList = new List<uint>();
            List<uint> calibrSBPlist = new List<uint>();
            List<uint> calibrDBPlist = new List<uint>();
            List<uint> calcTimeList = new List<uint>();
            List<uint> calcSBPlist = new List<uint>();
            List<uint> calcDBPlist = new List<uint>();

            string sex = "";
            if (App.bleViewModel.currentUser.sex == 1)
            {
                sex = "M";
            }
            else
            {
                sex = "F";
            }

            fifFile.Header.PatientIdentification = new EDFLocalPatientIdentification(App.bleViewModel.currentUser.username, sex);
            fifFile.Header.RecordingIdentification.RecordingCode = "X ";
            fifFile.Header.RecordingIdentification.RecordingTechnician = "X ";
            fifFile.Header.RecordingIdentification.RecordingEquipment = "X NautilusApp_" + AppResources._VERSION;

            foreach(var result in healthParams_fif)
            {
                // rTime is shifted to the recording's own time base. It is computed in int so that
                // readings from before the start come out negative instead of wrapping. With a
                // start index of 500 the offset is 10000: an rTime of 9800 gives −200 and is
                // dropped, while 10500 is stored as 500.
                int calcRtime = (int)result.rTime - ((int)ecgPulseIndexOnStart * 20);
                if (calcRtime >= 0)
                {
                    rTimeList.Add((uint)calcRtime);
                    sbpList.Add(result.sbp);
                    dbpList.Add(result.dbp);
                    hrList.Add(result.hr);
                    vagaltoneList.Add(result.vagalTone);
                    sdnnList.Add(result.sdnn);
                    artelastList.Add(result.artElast);
                    pwvList.Add(result.pulseWavVel);
                    pwaList.Add(result.pwa);
                }
            }

            // Events come from fifFile.Events, which setFIFEvent filled during the recording.
            foreach(var result in fifFile.Events)
            {
                procevtimeList.Add(result.StartTime);
                proceventList.Add(result.Code);
            }

            foreach(var result in calibrations_fif)
            {
                calibrTimeList.Add(result.time);
                calibrSBPlist.Add(result.sbp);
                calibrDBPlist.Add(result.dbp);
            }

            foreach(var result in calculations_fif)
            {
                calcTimeList.Add(result.time);
                calcSBPlist.Add(result.sbp);
                calcDBPlist.Add(result.dbp);
            }

            FIFSignal rtime = new FIFSignal();
            rtime.Label = "R_time";
            rtime.PhysicalDimension = "ms";
            rtime.PhysicalMinimum = 0;
            // The time columns take the full uint range in ms, unlike the one- and two-byte value
            // columns below.
            rtime.PhysicalMaximum = UInt32.MaxValue;
            rtime.DigitalMinimum = 0;
            rtime.DigitalMaximum = UInt32.MaxValue;
            rtime.NumberOfBytes = 0;
            rtime.values = rTimeList;
            rtime.MissingValueOrTimeMode = "abs";

            FIFSignal sbp = new FIFSignal ();
            sbp.Label = "SBP";
            sbp.PhysicalDimension = "mmHg";
            sbp.DigitalMinimum = 0;
            sbp.DigitalMaximum = 0xFF;
            sbp.PhysicalMinimum = 0;
            sbp.PhysicalMaximum = 0xFF;
            sbp.NumberOfBytes = 1;
            sbp.MissingValueOrTimeMode = "0";
            sbp.values = sbpList;

            FIFSignal dbp = new FIFSignal ();
            dbp.Label = "DBP";
            dbp.PhysicalDimension = "mmHg";
            dbp.DigitalMinimum = 0;
            dbp.DigitalMaximum = 0xFF;
            dbp.PhysicalMinimum = 0;
            dbp.PhysicalMaximum = 0xFF;
            dbp.NumberOfBytes = 1;
            dbp.MissingValueOrTimeMode = "0";
            dbp.values = dbpList;

            FIFSignal hr = new FIFSignal ();
            hr.Label = "HR";
            hr.PhysicalDimension = "bpm";
            hr.DigitalMinimum = 0;
            hr.DigitalMaximum = 0xFF;
            hr.PhysicalMinimum = 0;
            hr.PhysicalMaximum = 0xFF;
            hr.NumberOfBytes = 1;
            hr.MissingValueOrTimeMode = "0";
            hr.values = hrList;

            FIFSignal vagalTone = new FIFSignal ();
            vagalTone.Label = "vagal_tone";
            vagalTone.PhysicalDimension = "%";
            vagalTone.DigitalMinimum = 0;
            vagalTone.DigitalMaximum = 0xFFFF;
            vagalTone.PhysicalMinimum = 0;
            vagalTone.PhysicalMaximum = 0xFFFF;
            vagalTone.NumberOfBytes = 2;
            vagalTone.values = vagaltoneList;

            FIFSignal sdnn = new FIFSignal ();
            sdnn.Label = "SDNN";
            sdnn.PhysicalDimension = "%";
            sdnn.DigitalMinimum = 0;
            sdnn.DigitalMaximum = 0xFFFF;
            sdnn.PhysicalMinimum = 0;
            sdnn.PhysicalMaximum = 0xFFFF;
            sdnn.NumberOfBytes = 2;
            sdnn.values = sdnnList;

            FIFSignal artElast = new FIFSignal ();
            artElast.Label = "arterial_elast";
            artElast.PhysicalDimension = "cm/s";
            artElast.DigitalMinimum = 0;
            artElast.DigitalMaximum = 0xFFFF;
            artElast.PhysicalMinimum = 0;
            artElast.PhysicalMaximum = 0xFFFF;
            artElast.NumberOfBytes = 2;
            artElast.values = artelastList;

            FIFSignal pulsewaveVel = new FIFSignal ();
            pulsewaveVel.Label = "pulse_wave_vel";
            pulsewaveVel.PhysicalDimension = "cm/s";
            pulsewaveVel.DigitalMinimum = 0;
            pulsewaveVel.DigitalMaximum = 0xFFFF;
            pulsewaveVel.PhysicalMinimum = 0;
            pulsewaveVel.PhysicalMaximum = 0xFFFF;
            pulsewaveVel.NumberOfBytes = 2;
            pulsewaveVel.MissingValueOrTimeMode = "0";
            pulsewaveVel.values = pwvList;

            FIFSignal pulsewaveArrival = new FIFSignal ();
            pulsewaveArrival.Label = "pulse_wave_arr";
            pulsewaveArrival.PhysicalDimension = "ms";
            pulsewaveArrival.DigitalMinimum = 0;
            pulsewaveArrival.DigitalMaximum = 0xFF;
            pulsewaveArrival.PhysicalMinimum = 0;
            pulsewaveArrival.PhysicalMaximum = 255 * 5; //pwa has rozliseni 5msec, pwa max = 255 * 5
            pulsewaveArrival.NumberOfBytes = 1;
            pulsewaveArrival.MissingValueOrTimeMode = "0";
            pulsewaveArrival.values = pwaList;

            FIFSignal systime = new FIFSignal ();
            systime.Label = "system_time";
            systime.PhysicalDimension = "ms";
            systime.PhysicalMinimum = 0;
            systime.PhysicalMaximum = UInt32.MaxValue;
            systime.DigitalMinimum = 0;
            systime.DigitalMaximum = UInt32.MaxValue;
            systime.NumberOfBytes = 0;
            systime.MissingValueOrTimeMode = "abs";
            // Device-side duration as the span between the first and last packet indices. For
            // example, 3000 index steps become 60000 ms.
            systime.values = new List<uint> () { 0, (ecgPulseIndexOnStop - ecgPulseIndexOnStart) * 20 };

            // App-side duration from the wall clock, kept next to system_time so the two clocks
            // can be compared.
            TimeSpan diffrecording = stopRecDatetime - startRecDatetime;
            FIFSignal apptime = new FIFSignal ();
            apptime.Label = "apptime";
            apptime.PhysicalDimension = "ms";
            apptime.PhysicalMinimum = 0;
            apptime.PhysicalMaximum = UInt32.MaxValue;
            apptime.DigitalMinimum = 0;
            apptime.DigitalMaximum = UInt32.MaxValue;
            apptime.NumberOfBytes = 4;
            apptime.values = new List<uint> () { 0, (uint) diffrecording.TotalMilliseconds };

            // Signals are added as groups: the two time spans, then the per-beat columns headed by
            // R_time, then the process events, then the calculated values, then the calibration
            // values.
            fifFile.addSignal (systime);
            fifFile.addSignal (apptime);
            fifFile.addSignal (rtime);
            fifFile.addSignal (sbp);
            fifFile.addSignal (dbp);
            fifFile.addSignal (hr);
            fifFile.addSignal (vagalTone);
            fifFile.addSignal (sdnn);
            fifFile.addSignal (artElast);
            fifFile.addSignal (pulsewaveVel);
            fifFile.addSignal (pulsewaveArrival);

            FIFSignal procevtime = new FIFSignal ();
            procevtime.Label = "procevent_time";
            procevtime.PhysicalDimension = "ms";
            procevtime.PhysicalMinimum = 0;
            procevtime.PhysicalMaximum = UInt32.MaxValue;
            procevtime.DigitalMinimum = 0;
            procevtime.DigitalMaximum = UInt32.MaxValue;
            procevtime.NumberOfBytes = 0;
            procevtime.MissingValueOrTimeMode = "abs";
            procevtime.values = procevtimeList;

            FIFSignal procevent = new FIFSignal ();
            procevent.Label = "procevent_code";
            procevent.PhysicalDimension = "char";
            // 32 to 126 is the printable ASCII range, so each event code is meant to be one
            // printable character.
            procevent.DigitalMinimum = 32;
            procevent.DigitalMaximum = 126;
            procevent.PhysicalMinimum = 32;
            procevent.PhysicalMaximum = 126;
            procevent.NumberOfBytes = 1;
            procevent.values = proceventList;

            fifFile.addSignal (procevtime);
            fifFile.addSignal (procevent);

            FIFSignal calcTime = new FIFSignal ();
            calcTime.Label = "calcval_time";
            calcTime.PhysicalDimension = "ms";
            calcTime.PhysicalMinimum = 0;
            calcTime.PhysicalMaximum = UInt32.MaxValue;
            calcTime.DigitalMinimum = 0;
            calcTime.DigitalMaximum = UInt32.MaxValue;
            calcTime.NumberOfBytes = 0;
            calcTime.MissingValueOrTimeMode = "abs";
            calcTime.values = calcTimeList;

            FIFSignal calcSBP = new FIFSignal ();
            calcSBP.Label = "calcval_SBP";
            calcSBP.PhysicalDimension = "mmHg";
            calcSBP.DigitalMinimum = 0;
            calcSBP.DigitalMaximum = 0xFF;
            calcSBP.PhysicalMinimum = 0;
            calcSBP.PhysicalMaximum = 0xFF;
            calcSBP.NumberOfBytes = 1;
            calcSBP.MissingValueOrTimeMode = "0";
            calcSBP.values = calcSBPlist;

            FIFSignal calcDBP = new FIFSignal ();
            calcDBP.Label = "calcval_DBP";
            calcDBP.PhysicalDimension = "mmHg";
            calcDBP.DigitalMinimum = 0;
            calcDBP.DigitalMaximum = 0xFF;
            calcDBP.PhysicalMinimum = 0;
            calcDBP.PhysicalMaximum = 0xFF;
            calcDBP.NumberOfBytes = 1;
            calcDBP.MissingValueOrTimeMode = "0";
            calcDBP.values = calcDBPlist;

            fifFile.addSignal (calcTime);
            fifFile.addSignal (calcSBP);
            fifFile.addSignal (calcDBP);

            FIFSignal calibrTime = new FIFSignal ();
            calibrTime.Label = "calibval_time";
            calibrTime.PhysicalDimension = "ms";
            calibrTime.PhysicalMinimum = 0;
            calibrTime.PhysicalMaximum = UInt32.MaxValue;
            calibrTime.DigitalMinimum = 0;
            calibrTime.DigitalMaximum = UInt32.MaxValue;
            calibrTime.NumberOfBytes = 0;
            calibrTime.MissingValueOrTimeMode = "abs";
            calibrTime.values = calibrTimeList;

            FIFSignal calibrSBP = new FIFSignal ();
            calibrSBP.Label = "calibval_SBP";
            calibrSBP.PhysicalDimension = "mmHg";
            calibrSBP.DigitalMinimum = 0;
            calibrSBP.DigitalMaximum = 0xFF;
            calibrSBP.PhysicalMinimum = 0;
            calibrSBP.PhysicalMaximum = 0xFF;
            calibrSBP.NumberOfBytes = 1;
            calibrSBP.MissingValueOrTimeMode = "0";
            calibrSBP.values = calibrSBPlist;

            FIFSignal calibrDBP = new FIFSignal ();
            calibrDBP.Label = "calibval_DBP";
            calibrDBP.PhysicalDimension = "mmHg";
            calibrDBP.DigitalMinimum = 0;
            calibrDBP.DigitalMaximum = 0xFF;
            calibrDBP.PhysicalMinimum = 0;
            calibrDBP.PhysicalMaximum = 0xFF;
            calibrDBP.NumberOfBytes = 1;
            calibrDBP.MissingValueOrTimeMode = "0";
            calibrDBP.values = calibrDBPlist;

            fifFile.addSignal (calibrTime);
            fifFile.addSignal (calibrSBP);
            fifFile.addSignal (calibrDBP);

            string filename = App.bleViewModel.currentUser.username + "_" + startRecDatetime.ToString("yyyy-MM-dd_HH-mm-ss");
            // Written after the EDF file, using the same base name.
            fifFile.writeFile (filename);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
