/*
 * Checks how CommonException classifies error codes and that CommonException and IACommonException
 * keep their codes through binary serialization. RoundTrip does that serialization and is shared
 * with the crypto and PBA tests.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using IACustomException;
using Pritatro.Common.CustomException;
using Xunit;

namespace Pritatro.Common.Tests
{
    public class ErrorModelTests
    {
        /// <summary>
        /// Serializes with BinaryFormatter into memory, rewinds, and deserializes a separate copy
        /// cast back to T; a type not marked serializable makes Serialize throw.
        /// </summary>
        internal static T RoundTrip<T>(T ex)
        {
            var ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, ex);
            ms.Position = 0;
            return (T)new BinaryFormatter().Deserialize(ms);
        }

        [Fact]
        public void CommonExceptionClassifiesAndKeepsItsCode()
        {
            // A pipe-open failure does not count as an error while InvalidArgument does, and
            // InvalidArgument is fatal for neither DB migration nor batch jobs.
            Assert.False(CommonException.IsError(CommonErrorCode.CommunicationPipeOpenFailure));
            Assert.True(CommonException.IsError(CommonErrorCode.InvalidArgument));
            Assert.True(CommonException.IsDBMigrationFatalError(CommonErrorCode.DBMIGRATION_REPOSITORYPATHNOTEXIST));
            Assert.False(CommonException.IsDBMigrationFatalError(CommonErrorCode.InvalidArgument));
            Assert.True(CommonException.IsBatchOpJobFatalError(CommonErrorCode.SERVER_SQL_HAS_NO_DISK_SPACE));
            Assert.False(CommonException.IsBatchOpJobFatalError(CommonErrorCode.InvalidArgument));

            var data = new CommonExceptionData(CommonErrorCode.InvalidArgument);
            // The exception must hold the very data object it was built from, not a copy.
            Assert.Same(data, new CommonException(data).CommonExceptionData);
            Assert.Equal(CommonErrorCode.InvalidArgument, RoundTrip(new CommonException(CommonErrorCode.InvalidArgument)).ErrorCode);
        }

        [Fact]
        public void IACommonExceptionKeepsItsCode()
        {
            Assert.True(IACommonException.IsError(IACommonErrorCode.GenericError));
            Assert.Equal(IACommonErrorCode.GenericError, RoundTrip(new IACommonException(IACommonErrorCode.GenericError)).ErrorCode);
        }
    }
}
