/*
 * Shared names and numbers for the communication code: the logger names passed to
 * LogManager.GetLogger, an options section and its key names, read timeouts in milliseconds and
 * serial baud rates.
 */
namespace Pritatro.Common.Communication.TetraUtility
{
    public static class TetraCommConstants
    {
        public const string SBEP_PERFORMANCE_LOGGER_NAME = "SBEPPerformance";
        public const string RP_PERFORMANCE_LOGGER_NAME = "RPPerformance";
        public const string COMM_LOGGER_NAME = "Communication";

        public const string OPTIONS_SERVICE_SECTION = "TetraCommunication";
        public const string OPT_HWID_VALUE = "HwIdValue";
        public const string OPT_FORCE_HWID = "ForceHwId";

        /// <summary>Read timeout in ms below which a lost SBEP reply is not recovered.</summary>
        public const int SHORT_WAIT_TIME_OUT = 200;
        /// <summary>
        /// This is the starting ReadTimeout of every TetraPipeExecutor.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 3000;

        public const int BAUD_RATE_SBEP = 115200;
        public const int BAUD_RATE_KERNEL = 230400;
        public const int BAUD_RATE_57600 = 57600;
    }
}
