namespace VelvaTor
{
    /// <summary>
    /// Application-scoped settings of the service, read from VelvaTor.exe.config.
    /// </summary>
    internal sealed partial class Settings1 : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings1 defaultInstance = ((Settings1)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings1())));

        public static Settings1 Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Most packets processed at once.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int MaxThreads
        {
            get { return ((int)(this["MaxThreads"])); }
        }

        /// <summary>Milliseconds Handler.Run waits for a worker to finish.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        public int MaxThreadWait
        {
            get { return ((int)(this["MaxThreadWait"])); }
        }

        /// <summary>Seconds a query may take before it is logged as TIME OVER.</summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int MaxSQLRunTime
        {
            get { return ((int)(this["MaxSQLRunTime"])); }
        }
    }
}
