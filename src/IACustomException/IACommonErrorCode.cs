/*
 * Defines the numeric error codes carried by IACommonException and IACommonExceptionData, marked
 * so data-contract serialization writes each member by name.
 */
using System.Runtime.Serialization;

namespace IACustomException
{
    [DataContract]
    public enum IACommonErrorCode
    {
        /// <summary>
        /// Code 1 is the generic fallback that IACommonException assigns when it is built from a
        /// message alone.
        /// </summary>
        [EnumMember]
        GenericError = 1,
        /// <summary>
        /// Anchors the SSL block at 1050, and every later member takes the previous value plus one,
        /// as the trailing comments record. Inserting or reordering members shifts every number
        /// after that point, including the number IACommonException stores when it is
        /// binary-serialized.
        /// </summary>
        [EnumMember]
        SSL_Unknown = 1050,
        [EnumMember]
        SSL_InvalidIP, // 1051
        [EnumMember]
        SSL_InvalidSubscriptionType, // 1052
        [EnumMember]
        SSL_UnhandledLinkMgrException, // 1053
        [EnumMember]
        SSL_ListenerThreadFailed, // 1054
        [EnumMember]
        SSL_TLSClientInternalFailure, // 1055
        [EnumMember]
        SSL_TLSServerThreadFailed, // 1056
        [EnumMember]
        SSL_TLSServerInternalfailure, // 1057
        [EnumMember]
        SSL_UDPPortOutOfRange, // 1058
        [EnumMember]
        SSL_TCPPortOutOfRange, // 1059
        [EnumMember]
        SSL_MessageCouldNotBeParsed, // 1060
        [EnumMember]
        SSL_MessageInvalidFormat, // 1061
        [EnumMember]
        SSL_IncompleteNotify, // 1062
        [EnumMember]
        SSL_NotiyfyParametersOutOfRange, // 1063
        [EnumMember]
        SSL_NativeError, // 1064
        /// <summary>
        /// The SSL_LE_, SSL_PE_ and SSL_CE_ prefixes split the rest of the block into three runs:
        /// 1065–1069, 1070–1079 and 1080–1089.
        /// </summary>
        [EnumMember]
        SSL_LE_UnableToOpenSocket, // 1065
        [EnumMember]
        SSL_LE_UDPArgumentException, // 1066
        [EnumMember]
        SSL_LE_PNServerNotResponding, // 1067
        [EnumMember]
        SSL_LE_Disconnected, // 1068
        [EnumMember]
        SSL_LE_LinkShutdownFail, // 1069
        [EnumMember]
        SSL_PE_TLSProtocolFailed, // 1070
        [EnumMember]
        SSL_PE_UDPDataSendFail, // 1071
        [EnumMember]
        SSL_PE_UDPPackageError, // 1072
        [EnumMember]
        SSL_PE_PackageTimeout, // 1073
        [EnumMember]
        SSL_PE_MutualAuthenticationFail, // 1074
        [EnumMember]
        SSL_PE_CipherStrengthFail, // 1075
        [EnumMember]
        SSL_PE_AESCipherFail, // 1076
        [EnumMember]
        SSL_PE_InvalidHandshakeSequence, // 1077
        [EnumMember]
        SSL_PE_ConnectionTerminatedByServer, // 1078
        [EnumMember]
        SSL_PE_ConnectionTerminatedByClient, // 1079
        [EnumMember]
        SSL_CE_CertificateExpired, // 1080
        [EnumMember]
        SSL_CE_CertificateNotYetActive, // 1081
        [EnumMember]
        SSL_CE_CertificateRevoked, // 1082
        [EnumMember]
        SSL_CE_EncryptionFailed, // 1083
        [EnumMember]
        SSL_CE_ClientCertificateRequestDenied, // 1084
        [EnumMember]
        SSL_CE_InvalidPhrase, // 1085
        [EnumMember]
        SSL_CE_PublicKeyError, // 1086
        [EnumMember]
        SSL_CE_CertificateNotSigned, // 1087
        [EnumMember]
        SSL_CE_DHNotFound, // 1088
        /// <summary>
        /// No member here carries IAErrorCodeAttributes, so IACommonException.IsError returns true
        /// for each of them.
        /// </summary>
        [EnumMember]
        SSL_CE_PrivateKeyGenError, // 1089
    }
}
