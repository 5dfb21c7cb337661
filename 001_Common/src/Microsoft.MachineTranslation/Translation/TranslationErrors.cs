namespace Microsoft.MT
{
    /// <summary>
    /// ErrorCode values reflect the nature of the exception.
    /// </summary>
    public enum TranslationErrorCode
    {
        /// <summary>Not a real error.</summary>
        TranslationOk = 0x0,

        /// <summary>Unknown/unspecified error.</summary>
        GenericError = 0xFF,

        /// <summary>All other OR'ed errors grouped together under this one for comparisons.</summary>
        SevereFailure = 0x1000,

        /// <summary>Used to mark HResult errors from the Translation service, after certain specific errors are handled.</summary>
        MTFacility = 0x2A,

        /// <summary>
        /// Equals int.MinValue, so only the sign bit is set. Every negative code has that bit, and
        /// code &amp; HResultErrorMask is nonzero for those codes and zero for TranslationOk,
        /// GenericError, SevereFailure, MTFacility, InitError_Base and DecoderError_Base. It is
        /// written in decimal because 0x80000000 is a uint literal and would not convert to this
        /// int-backed enum without an unchecked cast. A code's group cannot be found by comparing
        /// it with a base. InitError_Base is 0x1100 while NotSupportedSourceLanguage is
        /// -2144726783, and among the bases only TransientError_Base and InputError_Base are
        /// negative.
        /// </summary>
        HResultErrorMask = -2147483648,

        /// <summary>
        /// Every value is explicit, so adding a member renumbers nothing. C# accepts a repeated
        /// value without complaint, though, and the new name becomes an alias, as
        /// InvalidRequest_ContentType already is of InvalidRequest_TransformID and
        /// InvalidRequest_Category of InvalidRequest_DomainID. For an aliased value ToString may
        /// return either name, and one switch cannot have a case for both names because they are
        /// the same constant.
        /// </summary>
        Internal_NoCacheEntryFound      = -2144730893,
        Internal_AllLeavesBad           = -2144730892,
        Internal_StorageBad             = -2144730891,
        Internal_LeafJobAquireFailed    = -2144730890,
        Internal_LeafArraySizeMismatch  = -2144730889,
        Internal_StorageDisabled        = -2144730888,

        /// <summary>
        /// Casting an int to this enum never throws, even when no member matches. Enum.IsDefined
        /// separates listed codes from unnamed ones such as -2144726789, which lies between
        /// Internal_SpeakDisabled and Internal_InvalidLanguagePair with no member of its own.
        /// </summary>
        Internal_UnhandledException     = -2144726791,
        Internal_SpeakDisabled          = -2144726790,
        /// <summary>
        /// Internal_Maintenance continues the run ending at Internal_StorageDisabled (-2144730888),
        /// not the -21447267xx values of its neighbours; no member has -2144730887 or -2144730886.
        /// </summary>
        Internal_Maintenance            = -2144730885,

        Internal_InvalidLanguagePair                    = -2144726788,
        /// <summary>
        /// Sits in the -2144730xxx run with the Internal_ codes above, while
        /// Internal_InvalidLanguagePair is in the -2144726xxx run; the two are separate values, not
        /// aliases.
        /// </summary>
        Internal_InvalidLanguagePair_NotSevere_Deprecated = -2144730884,

        /// <summary>Initialization error base.</summary>        
        InitError_Base                                  = 0x1100,

        /// <summary>Language pair is not supported.</summary>
        NotSupportedSourceLanguage                      = -2144726783,

        /// <summary>Language pair is not supported.</summary>
        NotSupportedTargetLanguage                      = -2144726782,

        /// <summary>Command file not found.</summary>
        CommandFileNotFound                             = -2144726781,

        /// <summary>Decoding model not found.</summary>
        ModelNotFound                                   = -2144726780,

        /// <summary>Decoder feature is not loaded because it is disabled.</summary>
        FeatureIsDisabled                               = -2144726779,

        /// <summary>Failed to add a remote language model to the manager.</summary>
        LoadRemoteLanguageModelFailedToAdd              = -2144726778,

        /// <summary>Failed to add a language model to the manager.</summary>
        LoadLanguageModelFailedToAdd                    = -2144726777,

        /// <summary>Failed to add a probability dictionary to the manager.</summary>
        LoadProbDictFailedToAdd                         = -2144726776,

        /// <summary>Failed to add a removal probability dictionary to the manager.</summary>
        LoadRemoveProbDictFailedToAdd                   = -2144726775,

        /// <summary>Failed to add a similiarity table to the manager.</summary>
        LoadSimTableFailedToAdd                         = -2144726774,

        /// <summary>Failed to add a truecase model to the manager.</summary>
        LoadTruecaseModelFailedToAdd                    = -2144726773,

        /// <summary>Failed to add a removal truecase model to the manager.</summary>
        LoadRemoveTrueacaseModelFailedToAdd             = -2144726772,

        /// <summary>Failed to add a source-side custom phrase table to the manager.</summary>
        LoadMappingTableFailedToAdd                     = -2144726771,

        /// <summary>Failed to add target-side custom phrase table to the manager.</summary>
        GlobalMappingTableWrapperFailedToAdd            = -2144726770,

        /// <summary>Generic initialization error.</summary>
        GenericInitError                                = -2144726529,

        /// <summary>Transient error base.</summary>       
        TransientError_Base                             = -2144730624,

        /// <summary>MT request timed out.</summary>        
        Timeout                                         = -2144726527,

        /// <summary>No active server exists in decoder pool.</summary>
        NoActiveServerInPool                            = -2144730622,

        /// <summary>Decoder connection is lost.</summary>
        ConnectionFailed                                = -2144726525,

        /// <summary>Server is too busy.</summary>
        ServerTooBusy                                   = -2144730620,

        /// <summary>Communication error between model servers (HMT).</summary>
        ModelServerCommunicationError                   = -2144730619,

        /// <summary>Communication (RPC) timeout between model servers (HMT).</summary>
        ModelServerRPCTimeout                           = -2144730618,

        /// <summary>Input error base.</summary>
        InputError_Base                                 = -2144730368,

        /// <summary>Input is empty.</summary>
        InputEmpty                                      = -2144730367,

        /// <summary>Input is too long.</summary>
        InputTooLong                                    = -2144730366,

        /// <summary>Input too many tokens.</summary>
        InputTooManyTokens                              = -2144730365,

        /// <summary>Input contains word that is too long.</summary>
        InputWordTooLong                                = -2144730364,

        /// <summary>Input has no new tokens.</summary>
        InputNoMatches                                  = -2144730363,

        /// <summary>Input has too many ambiguities.</summary>
        InputTooComplex                                 = -2144730362,

        /// <summary>No translation was found without placeholders.</summary>
        NoTranslationFound                              = -2144730361,

        /// <summary>Input is not speakable.</summary>
        InputNotSpeakable                               = -2144730360,

        /// <summary>Input codec is not supported.</summary>
        InputInvalidCodec                               = -2144730359,

        /// <summary>Decoding finished with error.</summary>
        DecodingNoHypError                              = -2144730358,

        /// <summary>Too many or too few translations.</summary>
        TooManyTranslationAlternatives                  = -2144730357,

        /// <summary>MT request is empty.</summary>
        InvalidRequest_EmptyRequest                     = -2144730356,

        /// <summary>MT request misses the text to be translated.</summary>
        InvalidRequest_MissingText                      = -2144730355,

        /// <summary>MT request misses the sourceLanguage/targetLanguage parameter.</summary>
        InvalidRequest_MissingLanguage                  = -2144730354,

        /// <summary>MT request contains document that is too long.</summary>
        InvalidRequest_DocumentSize                     = -2144730353,

        /// <summary>MT request contains invalid sourceLanguage.</summary>
        InvalidRequest_SourceLanguage                   = -2144730352,

        /// <summary>MT request contains invalid targetLanguage.</summary>
        InvalidRequest_TargetLanguage                   = -2144730351,
        /// <summary>MT request contains invalid transformId.</summary>
        InvalidRequest_TransformID                      = -2144730350,
        /// <summary>MT request contains invalid contentType.</summary>
        InvalidRequest_ContentType                      = InvalidRequest_TransformID,

        /// <summary>MT request contains invalid providerId.</summary>
        InvalidRequest_ProviderID                       = -2144730349,

        /// <summary>Number of array entries differs between input and output.</summary>
        InvalidRequest_NumArrayElements                 = -2144730348,

        /// <summary>Multi-sentence source texts require a category.</summary>
        InvalidRequest_MultiSentenceSourceText          = -2144730346,

        /// <summary>Multi-sentence target texts require a category.</summary>
        InvalidRequest_MultiSentenceTargetText          = -2144730345,

        /// <summary>MT request contains invalid domainId.</summary>
        InvalidRequest_DomainID                         = -2144730344,
        /// <summary>MT request contains invalid category.</summary>
        InvalidRequest_Category                         = InvalidRequest_DomainID,

        /// <summary>MT request exceeds number of per-day requests.</summary>
        InvalidRequest_OverQuota_AppID                  = -2144730343,

        /// <summary>MT request exceeds number of per-day requests.</summary>
        InvalidRequest_OverQuota_IP                     = -2144730342,

        /// <summary>MT request as blacklisted (appId).</summary>
        InvalidRequest_BlackList_AppID                  = -2144730341,

        /// <summary>MT request as blacklisted (ip).</summary>
        InvalidRequest_BlackList_IP                     = -2144730340,

        /// <summary>MT request has mismatched tags.</summary>
        InvalidRequest_MismatchedTags                   = -2144730339,

        /// <summary>MT request has no sentence.</summary>
        InvalidRequest_Sentence                         = -2144730338,

        /// <summary>MT request has a sentence that is too long.</summary>
        InvalidRequest_SentenceTooLong                  = -2144730337,

        /// <summary>MT request has no language defined.</summary>
        InvalidRequest_Language                         = -2144730336,

        /// <summary>MT request has an expired token.</summary>
        InvalidRequest_TokenExpired                     = -2144730335,

        /// <summary>MT request has no appID.</summary>
        InvalidRequest_AppId                            = -2144730334,

        /// <summary>MT request parameter  max-paraphrases is invalid.</summary>
        InvalidRequest_MaxParaphrases                   = -2144730333,

        /// <summary>MT request parameter callback is invalid.</summary>
        InvalidRequest_Callback                         = -2144730332,

        /// <summary>The specified OAuth signature is not valid. See the documentation on authentication.</summary>
        InvalidRequest_OAuthInvalidSignature            = -2144730331,

        /// <summary> The specified OAuth bearer token is not a valid JSON object.</summary>
        InvalidRequest_OAuthInvalidBearer               = -2144730330,

        /// <summary>The request does not include a Token or the bearer token is null or empty.</summary>
        InvalidRequest_TokenNullOrEmpty                 = -2144730329,

        /// <summary>The signature is not in the correct position in the bearer token.</summary>
        InvalidRequest_OAuthInvalidSignaturePosition    = -2144730328,

        /// <summary>The name identifier is missing from the bearer token.</summary>
        InvalidRequest_OAuthMissingNameIdentifier       = -2144730327,

        /// <summary>The audience is missing from the bearer token.</summary>
        InvalidRequest_OAuthMissingAudienceUri          = -2144730326,

        /// <summary>The expiry time is missing from the bearer token.</summary>
        InvalidRequest_OAuthMissingExipiryTime          = -2144730325,

        /// <summary>The issuer is missing from the bearer token.</summary>
        InvalidRequest_OAuthMissingIssuer               = -2144730324,

        /// <summary>The signature is missing from the bearer token.</summary>
        InvalidRequest_OAuthMissingSignature            = -2144730323,

        /// <summary>The token cannot be decoded from Base 64.</summary>
        InvalidRequest_OAuthInvalidFormat               = -2144730322,

        /// <summary>The audience in the bearer token is incorrect.</summary>
        InvalidRequest_OAuthInvalidAudience             = -2144730321,

        /// <summary>The issuer in the bearer token is incorrect.</summary>
        InvalidRequest_OAuthInvalidIssuer               = -2144730320,

        /// <summary>The expiration date in the bearer token is incorrect.</summary>
        InvalidRequest_OAuthInvalidExpirationDate       = -2144730319,

        /// <summary>Invalid expiration date format.</summary>
        InvalidRequest_OAuthInvalidExpirationDateFormat = -2144730318,

        /// <summary>The subscription is in an invalid state. Must be Activated</summary>
        InvalidRequest_ADMInvalidSubscriptionState      = -2144730317,

        /// <summary>The user has zero billing balance.</summary>
        InvalidRequest_ADMZeroBalance                   = -2144730316,

        /// <summary>The subscription does not exist.</summary>
        InvalidRequest_ADMSubscriptionNotFound          = -2144730315,

        /// <summary>Input has invalid options.</summary>
        InputInvalidOptions                             = -2144730314,

        /// <summary>Input has invalid HTML format.</summary>
        InputInvalidHtmlFormat                          = -2144730313,

        /// <summary>Input has invalid HTML depth.</summary>
        InputInvalidHtmlDepth                           = -2144730312,

        /// <summary>The authority already exists.</summary>
        InvalidRequest_AuthorityAlreadyExists           = -2144730311,

        /// <summary>The authority is null.</summary>
        InvalidRequest_AuthorityIsNull                  = -2144730310,

        /// <summary>The authority rating is invalid.</summary>
        InvalidRequest_AuthorityInvalidRating           = -2144730309,

        /// <summary>The authority status is invalid.</summary>
        InvalidRequest_AuthorityInvalidStatus           = -2144730308,

        /// <summary>The authority user is invalid.</summary>
        InvalidRequest_AuthorityInvalidUser             = -2144730307,

        /// <summary>The authority user does not exist.</summary>
        InvalidRequest_AuthorityUserNotFound            = -2144730306,

        /// <summary>The number of authority users exceeds the maximum allowed.</summary>
        InvalidRequest_AuthorityExceededAllowedUsers    = -2144730305,

        /// <summary>MT request contains invalid uri.</summary>
        InvalidRequest_Uri                              = -2144730304,

        /// <summary>MT request contains null text array.</summary>
        InvalidRequest_TextArrayIsNull                  = -2144730303,

        /// <summary>MT request contains empty text array.</summary>
        InvalidRequest_TextArrayIsEmpty                 = -2144730302,

        /// <summary>MT request contains null text.</summary>
        InvalidRequest_TextIsNull                       = -2144730301,

        /// <summary>MT request  contains too long text.</summary>
        InvalidRequest_TextTooLong                      = -2144730300,

        /// <summary>MT request  contains null or empty text.</summary>
        InvalidRequest_Text                             = -2144730299,

        /// <summary>MT request contains invalid user.</summary>
        InvalidRequest_User                             = -2144730298,

        /// <summary>MT request contains reserved flags.</summary>
        InvalidRequest_ReservedFlags                    = -2144730297,

        /// <summary>MT request contains invalid state.</summary>
        InvalidRequest_State                            = -2144730296,

        /// <summary>MT request contains an excessive number of translations.</summary>
        InvalidRequest_MaxTranslations                  = -2144730295,

        /// <summary>MT request contains invalid rating.</summary>
        InvalidRequest_Rating                           = -2144730294,

        /// <summary>Write access is denied to the token.</summary>
        InvalidRequest_TokenWriteAccessDenied           = -2144730293,

        /// <summary>Read access is denied to the token.</summary>
        InvalidRequest_TokenAccessDenied                = -2144730292,

        /// <summary>MT request contains null translation array.</summary>
        InvalidRequest_TranslationArrayIsNull           = -2144730291,

        /// <summary>MT request contains null translation.</summary>
        InvalidRequest_TranslationIsNull                = -2144730290,

        /// <summary>The minimum rating value for a read must be 0.</summary>
        InvalidRequest_MinRatingRead                    = -2144730289,

        /// <summary>The maximum rating value for a write must be 0.</summary>
        InvalidRequest_MaxRatingWrite                   = -2144730288,

        /// <summary>Value of ExpireSeconds parameter is invalid.</summary>
        InvalidRequest_ExpireSeconds                    = -2144730287,

        /// <summary>Token not accepted for this service call.</summary>
        InvalidRequest_TokenNotAccepted                 = -2144730286,

        /// <summary>Language is not a valid "lang-region" language code.</summary>
        InvalidRequest_Locale                           = -2144730285,

        /// <summary>Invalid language filter parameter passed to GetClientToken.</summary>
        InvalidRequest_LanguageCodes                    = -2144730284,

        /// <summary>Invalid speak codec parameter passed to GetClientToken.</summary>
        InvalidRequest_SpeakCodec                       = -2144730283,

        /// <summary>Min rating value exceeds the maximum allowed.</summary>
        InvalidRequest_MinRating                        = -2144730282,

        /// <summary>Max rating value exceeds the maximum allowed.</summary>
        InvalidRequest_MaxRating                        = -2144730281,

        /// <summary>MinDateUtc value is invalid.</summary>
        InvalidRequest_MinDateUtc                       = -2144730280,

        /// <summary>MT request contains an invalied value for skip.</summary>
        InvalidRequest_Skip                             = -2144730279,

        /// <summary>MT request contains an invalied value for take.</summary>
        InvalidRequest_Take                             = -2144730278,

        /// <summary>Token could not be decrypted.</summary>
        InvalidRequest_TokenDecryptFailed               = -2144730277,

        /// <summary>MT request does not exist.</summary>
        InvalidRequest_RecordDoesNotExist               = -2144730276,

        /// <summary>MT request contains an invalid user.</summary>
        InvalidRequest_UserId                           = -2144730275,

        /// <summary>MT request contains an invalid combination for languageAcousticTypeCategory.</summary>
        InvalidRequest_LanguageAcousticTypeCategoryCombination = -2144730274,
        /// <summary>Unrecognized audio</summary>
        InvalidRequest_UnrecognizedAudio = -2144730273,

        /// <summary>Audio format or audio length is strange</summary>
        InvalidRequest_AudioFormatOrLength = -2144730272,

        /// <summary>Generic input error.</summary>
        InputGenericError                              = -2144730113,

        /// <summary>Base of decoder errors.</summary>
        DecoderError_Base                              = 0x1400,

        /// <summary>Parsing error.</summary>        
        ParsingError                                   = -2144726015,

        /// <summary>Generic post-decoding error.</summary>
        PostDecodingGenericError                       = -2144726014,

        /// <summary>Invalid decoding context handle.</summary>
        DecodingInvalidContextHandle                   = -2144726012,

        /// <summary>Generic decoding error.</summary>
        DecodingGenericError                           = -2144725761
    }

    /// <summary>
    /// Ok is 0, so an unset TranslationErrorType holds Ok, and it matches TranslationOk
    /// numerically. System = 1 and Input = 2 match no TranslationErrorCode, so a cast between the
    /// two enums yields unnamed values; map them by name.
    /// </summary>
    public enum TranslationErrorType
    {
        Ok = 0,
        System = 1,
        Input = 2
    }
}
