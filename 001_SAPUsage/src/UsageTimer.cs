/*
 * Measures how long an action took. The start is stored as ticks, and stopping converts the
 * elapsed ticks to milliseconds.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;


namespace SAP.Usage
{
	[Activatable(typeof(ITimerFactory), 51249152u)]
	[MarshalingBehavior(MarshalingType.Agile)]
	[Threading(ThreadingModel.Both)]
	[Version(51249152u)]
	public sealed partial class UsageTimer : ITimerClass
	{
        private Guid uId = Guid.Empty;

        public Guid UId
        {
            get { return uId; }
            internal set { uId = value; }
        }

        public String Key { get; internal set; }

        public long Start { get; internal set; }

        public double Duration { get; internal set; }

        internal UsageTimer()
        {

        }

        public UsageTimer([In] String key)
        {
            Key = key;
            StartTimer();
        }

        public UsageTimer([In] String keyName, [In] DateTimeOffset startTime)
        {
            Key = keyName;
            // Takes the given time, as local time, as the start instead of the current time.
            Start = startTime.LocalDateTime.Ticks;
        }


        public void StartTimer()
        {
            Start = DateTime.Now.Ticks;
        }

        public void StopTimer()
        {
            DateTime stopTimer = DateTime.Now;

            // A tick is 100 ns, so a difference of 15,000,000 ticks gives a Duration of 1500 ms.
            TimeSpan duration = new TimeSpan(stopTimer.Ticks - Start);
            Duration = duration.TotalMilliseconds;
        }
        
	}
}
