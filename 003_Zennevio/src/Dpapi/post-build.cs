/*
 * Provides index and range value types, dictionary and array helpers, general file, number, hex,
 * random and hashing utilities, and plain data classes for a licensing client. Position stores an
 * index counted either from the start or from the end of a sequence. IndexRange pairs two
 * Positions and resolves them against a concrete length into an offset and a count, which
 * ArrayExtensions.Slice then uses to copy a sub-array. The Zennevio.License classes are mutable
 * property bags for login, token refresh, heartbeat, password change and payment plan exchanges,
 * and several of their string fields start from StringTable values instead of null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Localization;
namespace Dpapi {
    /// <summary>
    /// An index that counts either from the start or from the end of a sequence, packed into one
    /// int. A from-start index is stored unchanged. A from-end index is stored as its bitwise
    /// complement, so it is always negative: 2 from the end is stored as ~2 = -3.
    /// </summary>
    internal readonly struct Position : IEquatable<Position>
    {
        /// <summary>
        /// The encoded form: zero or more means from the start, and below zero means the complement
        /// of a from-end count.
        /// </summary>
        private readonly int _value;

        /// <summary>
        /// Rejects negative input, so only the complement step produces a negative encoded value.
        /// Passing fromEnd with 0 stores ~0 = -1, which equals End.
        /// </summary>
        public Position(int value, bool fromEnd = false)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetText0());
            }
            // The complement is used instead of negation so that 0 from the end (-1) stays
            // distinct from 0 from the start (0).
            _value = (fromEnd ? (~value) : value);
        }

        /// <summary>
        /// Stores an already-encoded value with no check. Start, End and the implicit int
        /// conversion all use it.
        /// </summary>
        private Position(int value)
        {
            _value = value;
        }

        public static Position Start
        {
            get
            {
                return new Position(0);
            }
        }

        /// <summary>
        /// -1 is the complement of 0, so End means zero elements from the end, the position just
        /// past the last element.
        /// </summary>
        public static Position End
        {
            get
            {
                return new Position(-1);
            }
        }

        /// <summary>
        /// Decodes the stored form. A negative store is complemented back, so -3 yields 2, and
        /// from-start values come back unchanged.
        /// </summary>
        public int Value
        {
            get
            {
                if (_value >= 0)
                {
                    return _value;
                }
                return ~_value;
            }
        }

        public bool IsFromEnd
        {
            get
            {
                return _value < 0;
            }
        }

        /// <summary>
        /// Resolves the position against a sequence length. Because ~v equals -v - 1, the from-end
        /// branch gives length - v. For example, with length 10 and 3 from the end, the store is -4
        /// and 10 + (-4) + 1 = 7. No bounds check happens here; IndexRange.GetOffsetAndLength
        /// performs it.
        /// </summary>
        public int GetOffset(int length)
        {
            if (!IsFromEnd)
            {
                return _value;
            }
            return length + _value + 1;
        }

        /// <summary>
        /// The int goes through the unchecked private constructor as an encoded value. A
        /// non-negative int becomes a from-start index, and -1 becomes End.
        /// </summary>
        public static implicit operator Position(int value)
        {
            return new Position(value);
        }

        /// <summary>
        /// Equality compares the encoded form, so 0 from the start and 0 from the end are not
        /// equal.
        /// </summary>
        public bool Equals(Position other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            if (obj is Position)
            {
                Position other = (Position)obj;
                return _value == other._value;
            }
            return false;
        }

        /// <summary>
        /// The encoded int is its own hash, which matches Equals comparing that same value.
        /// </summary>
        public override int GetHashCode()
        {
            return _value;
        }
    }
    /// <summary>
    /// A start and end Position pair. The start is inclusive and the end is exclusive, since the
    /// resolved length is end minus start.
    /// </summary>
    internal readonly struct IndexRange : IEquatable<IndexRange>
    {
        private readonly Position _start;

        private readonly Position _end;

        public Position Start
        {
            get
            {
                return _start;
            }
        }

        public Position End
        {
            get
            {
                return _end;
            }
        }

        public IndexRange(Position start, Position end)
        {
            _start = start;
            _end = end;
        }

        /// <summary>
        /// Covers the whole sequence: from 0 up to zero elements from the end.
        /// </summary>
        public static IndexRange All
        {
            get
            {
                return new IndexRange(Position.Start, Position.End);
            }
        }

        public static IndexRange FromStart(Position start)
        {
            return new IndexRange(start, Position.End);
        }

        public static IndexRange EndingAt(Position end)
        {
            return new IndexRange(Position.Start, end);
        }

        /// <summary>
        /// Resolves both ends against the length and returns the start offset and the element
        /// count. For example, with length 10, a start of 2 and an end of 3 from the end resolve to
        /// 2 and 7, so the result is (2, 5). Equal ends give a count of 0.
        /// </summary>
        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            int start = Start.GetOffset(length);
            int end = End.GetOffset(length);
            // Casting to uint turns any negative offset into a very large value. One unsigned
            // comparison per bound therefore rejects a negative result, an end past the length, or
            // a start after the end.
            if ((uint)end > (uint)length || (uint)start > (uint)end)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetText1());
            }
            return (Offset: start, Length: end - start);
        }

        /// <summary>
        /// Two ranges are equal only when both ends match in their encoded form.
        /// </summary>
        public bool Equals(IndexRange other)
        {
            if (Start.Equals(other.Start))
            {
                return End.Equals(other.End);
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj is IndexRange)
            {
                return Equals((IndexRange)obj);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Multiplying the start hash by 31 before adding the end hash makes swapped ranges
            // usually hash differently.
            return Start.GetHashCode() * 31 + End.GetHashCode();
        }
    }
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Lets callers write foreach (var (key, value) in dictionary) over KeyValuePair items.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        /// <summary>
        /// Returns false and leaves the existing value in place when the key is already present.
        /// Otherwise it stores the value through the indexer.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                return false;
            }
            dictionary[key] = value;
            return true;
        }

        /// <summary>
        /// Returns defaultValue, or default(TValue) if none is given, when the key is absent. A
        /// stored default value is returned as-is, so a miss cannot be told apart from it.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            TValue found;
            if (!dictionary.TryGetValue(key, out found))
            {
                return defaultValue;
            }
            return found;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            TValue found;
            if (!dictionary.TryGetValue(key, out found))
            {
                return defaultValue;
            }
            return found;
        }

        /// <summary>
        /// Dictionary implements both IDictionary and IReadOnlyDictionary, so calling
        /// GetValueOrDefault on a Dictionary would be ambiguous between the two interface
        /// overloads. This more specific overload settles the choice.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            TValue found;
            if (!dictionary.TryGetValue(key, out found))
            {
                return defaultValue;
            }
            return found;
        }
    }
    /// <summary>
    /// A marker with no members, allowed only on constructors and at most once each.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class ConstructorOnlyAttribute : Attribute
    {
    }
    /// <summary>
    /// A marker with no members, allowed once per class, struct, property or field and not
    /// inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal sealed class MemberMarkerAttribute : Attribute
    {
    }
}
namespace Dpapi {
    /// <summary>
    /// AllowMultiple lets one element carry several feature names. FeatureName is fixed at
    /// construction, and IsOptional can only be set as a named argument in the attribute usage.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class FeatureAttribute : Attribute
    {
        private readonly string _featureName;

        private bool _isOptional;

        public string FeatureName
        {
            get
            {
                return _featureName;
            }
        }

        public bool IsOptional
        {
            get
            {
                return _isOptional;
            }
            set
            {
                _isOptional = value;
            }
        }

        public FeatureAttribute(string featureName)
        {
            _featureName = featureName;
        }
    }
}
namespace Dpapi {
    internal static class ArrayExtensions
    {
        /// <summary>
        /// Returns a new array holding the copied elements, not a view, so later changes to either
        /// array do not affect the other.
        /// </summary>
        public static T[] Slice<T>(T[] array, IndexRange range)
        {
            if (array == null)
            {
                throw new ArgumentNullException(StringTable.GetText2());
            }
            // Validates the range against the array length and throws before any allocation if it
            // falls outside.
            var (offset, count) = range.GetOffsetAndLength(array.Length);
            if (count == 0)
            {
                // An empty range returns the shared empty array instead of allocating a new one.
                return Array.Empty<T>();
            }
            T[] result = new T[count];
            Array.Copy(array, offset, result, 0, count);
            return result;
        }
    }
    internal static class GeneralHelpers
    {
        /// <summary>
        /// File.Move throws when the destination already exists, so any existing destination file
        /// is deleted first. If the move then fails, the earlier destination file is already gone.
        /// </summary>
        public static void MoveFile(string source, string destination)
        {
            if (File.Exists(destination))
            {
                File.Delete(destination);
            }
            File.Move(source, destination);
        }

        /// <summary>
        /// The value is checked against min first, and min is never compared with max. So with min
        /// 10 and max 0, a value of 5 returns 10.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            if (value >= min)
            {
                if (value <= max)
                {
                    return value;
                }
                return max;
            }
            return min;
        }

        /// <summary>
        /// The comparisons are negated so that NaN passes both checks and comes back unchanged.
        /// Both NaN &lt; min and NaN &gt; max are false.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (!(value < min))
            {
                if (!(value > max))
                {
                    return value;
                }
                return max;
            }
            return min;
        }

        /// <summary>
        /// Returns false for NaN and for both infinities, and true for every other double.
        /// </summary>
        public static bool IsFiniteNumber(double value)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                return true;
            }
            return false;
        }

        public static T1[] GetEnumValues<T1>() where T1 : struct, Enum
        {
            // Enum.GetValues builds an array whose element type is T1, so the cast succeeds for
            // any enum type allowed by the constraint.
            return (T1[])Enum.GetValues(typeof(T1));
        }

        public static string ToHexString(byte[] bytes)
        {
            // BitConverter.ToString writes each byte as two uppercase hex digits separated by
            // hyphens. The Replace swaps one StringTable text for another before the result is
            // lowercased.
            return BitConverter.ToString(bytes).Replace(StringTable.GetText3(), StringTable.GetText4()).ToLowerInvariant();
        }

        /// <summary>
        /// A count of 0 returns an empty array. A negative count throws when the array is
        /// allocated, before the generator is created.
        /// </summary>
        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] buffer = new byte[count];
            // The generator is cryptographic and is disposed after filling the buffer. Returning
            // inside the using block still disposes it.
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(buffer);
                return buffer;
            }
        }

        /// <summary>
        /// A fresh SHA256 instance is created and disposed on each call, so concurrent callers
        /// share no hashing state. The result is always 32 bytes.
        /// </summary>
        public static byte[] ComputeSha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream open at that
        /// end position.
        /// </summary>
        public static byte[] ComputeSha256(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(stream);
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Login input carrying credentials and device identity. Username, Password and ClientUid start
    /// from StringTable.GetText4, while Email, DeviceFingerprint and MachineName start as null
    /// until they are set.
    /// </summary>
    public sealed class LoginRequest
    {
        private string _email;

        private string _deviceFingerprint;

        private string _username = StringTable.GetText4();

        private string _machineName;

        private string _password = StringTable.GetText4();

        private string _clientUid = StringTable.GetText4();

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        public string DeviceFingerprint
        {
            get
            {
                return _deviceFingerprint;
            }
            set
            {
                _deviceFingerprint = value;
            }
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
            }
        }

        public string MachineName
        {
            get
            {
                return _machineName;
            }
            set
            {
                _machineName = value;
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        public string ClientUid
        {
            get
            {
                return _clientUid;
            }
            set
            {
                _clientUid = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Result of a login. The nullable ErrorCode and date fields can be absent instead of holding
    /// zero or DateTime.MinValue. Role starts from StringTable.GetText5, and every other reference
    /// field starts as null.
    /// </summary>
    public sealed class LoginResponse
    {
        private bool _success;

        private string _accessToken;

        private string _refreshToken;

        private string _sessionId;

        private string _role = StringTable.GetText5();

        /// <summary>
        /// Null means no error code was supplied, which is different from a code of 0.
        /// </summary>
        private int? _errorCode;

        private bool _sessionReplaced;

        private string _error;

        private string _membershipPlan;

        private DateTime? _membershipExpiresAt;

        private DateTime? _trialStartedAt;

        private string _email;

        public bool Success
        {
            get
            {
                return _success;
            }
            set
            {
                _success = value;
            }
        }

        public string AccessToken
        {
            get
            {
                return _accessToken;
            }
            set
            {
                _accessToken = value;
            }
        }

        public string RefreshToken
        {
            get
            {
                return _refreshToken;
            }
            set
            {
                _refreshToken = value;
            }
        }

        public string SessionId
        {
            get
            {
                return _sessionId;
            }
            set
            {
                _sessionId = value;
            }
        }

        public string Role
        {
            get
            {
                return _role;
            }
            set
            {
                _role = value;
            }
        }

        public int? ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                _errorCode = value;
            }
        }

        public bool SessionReplaced
        {
            get
            {
                return _sessionReplaced;
            }
            set
            {
                _sessionReplaced = value;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }

        public string MembershipPlan
        {
            get
            {
                return _membershipPlan;
            }
            set
            {
                _membershipPlan = value;
            }
        }

        public DateTime? MembershipExpiresAt
        {
            get
            {
                return _membershipExpiresAt;
            }
            set
            {
                _membershipExpiresAt = value;
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        public DateTime? TrialStartedAt
        {
            get
            {
                return _trialStartedAt;
            }
            set
            {
                _trialStartedAt = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Input for a token refresh. All three strings start from StringTable.GetText4, so none are
    /// null unless they are set to null.
    /// </summary>
    public sealed class RefreshRequest
    {
        private string _refreshToken = StringTable.GetText4();

        private string _clientUid = StringTable.GetText4();

        private string _sessionId = StringTable.GetText4();

        public string RefreshToken
        {
            get
            {
                return _refreshToken;
            }
            set
            {
                _refreshToken = value;
            }
        }

        public string ClientUid
        {
            get
            {
                return _clientUid;
            }
            set
            {
                _clientUid = value;
            }
        }

        public string SessionId
        {
            get
            {
                return _sessionId;
            }
            set
            {
                _sessionId = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Result of a token refresh. Only the two token properties have JsonPropertyName attributes,
    /// so System.Text.Json reads them from those exact keys. Error and Code are matched by property
    /// name under the serializer's options.
    /// </summary>
    public sealed class RefreshResponse
    {
        private string _accessToken;

        private string _refreshToken;

        private string _error;

        /// <summary>
        /// Nullable, so a missing code deserializes to null instead of 0.
        /// </summary>
        private int? _code;

        [JsonPropertyName("access_token")]
        public string AccessToken
        {
            get
            {
                return _accessToken;
            }
            set
            {
                _accessToken = value;
            }
        }

        [JsonPropertyName("refresh_token")]
        public string RefreshToken
        {
            get
            {
                return _refreshToken;
            }
            set
            {
                _refreshToken = value;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }

        public int? Code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Heartbeat input carrying only a nonce string, which starts from StringTable.GetText4.
    /// </summary>
    public sealed class HeartbeatRequest
    {
        private string _clientNonce = StringTable.GetText4();

        public string ClientNonce
        {
            get
            {
                return _clientNonce;
            }
            set
            {
                _clientNonce = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Result of a heartbeat. Nothing here checks the signature against SignedPayload, and
    /// ServerTime and ObsoleteDate stay raw strings without being parsed. MembershipExpiresAt, by
    /// contrast, is a nullable DateTime.
    /// </summary>
    public sealed class HeartbeatResponse
    {
        private bool _valid;

        private string _error;

        /// <summary>
        /// Null means the response carried no numeric error code.
        /// </summary>
        private int? _errorCode;

        private string _signedPayload;

        private string _signature;

        /// <summary>
        /// Kept as text, so any date parsing and its time-zone handling happen in the caller.
        /// </summary>
        private string _serverTime;

        private string _clientNonce;

        private string _versionStatus;

        private string _latestVersion;

        private string _obsoleteDate;

        private string _membershipPlan;

        private DateTime? _membershipExpiresAt;

        private bool _licenseExpired;

        public bool Valid
        {
            get
            {
                return _valid;
            }
            set
            {
                _valid = value;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }

        public int? ErrorCode
        {
            get
            {
                return _errorCode;
            }
            set
            {
                _errorCode = value;
            }
        }

        public string SignedPayload
        {
            get
            {
                return _signedPayload;
            }
            set
            {
                _signedPayload = value;
            }
        }

        public string Signature
        {
            get
            {
                return _signature;
            }
            set
            {
                _signature = value;
            }
        }

        public string ServerTime
        {
            get
            {
                return _serverTime;
            }
            set
            {
                _serverTime = value;
            }
        }

        public string ClientNonce
        {
            get
            {
                return _clientNonce;
            }
            set
            {
                _clientNonce = value;
            }
        }

        public string VersionStatus
        {
            get
            {
                return _versionStatus;
            }
            set
            {
                _versionStatus = value;
            }
        }

        public string LatestVersion
        {
            get
            {
                return _latestVersion;
            }
            set
            {
                _latestVersion = value;
            }
        }

        public string ObsoleteDate
        {
            get
            {
                return _obsoleteDate;
            }
            set
            {
                _obsoleteDate = value;
            }
        }

        public string MembershipPlan
        {
            get
            {
                return _membershipPlan;
            }
            set
            {
                _membershipPlan = value;
            }
        }

        public DateTime? MembershipExpiresAt
        {
            get
            {
                return _membershipExpiresAt;
            }
            set
            {
                _membershipExpiresAt = value;
            }
        }

        public bool LicenseExpired
        {
            get
            {
                return _licenseExpired;
            }
            set
            {
                _licenseExpired = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Holds the old and new password. Both start from StringTable.GetText4 and are not compared or
    /// validated here.
    /// </summary>
    public sealed class ChangePasswordRequest
    {
        private string _oldPassword = StringTable.GetText4();

        private string _newPassword = StringTable.GetText4();

        public string OldPassword
        {
            get
            {
                return _oldPassword;
            }
            set
            {
                _oldPassword = value;
            }
        }

        public string NewPassword
        {
            get
            {
                return _newPassword;
            }
            set
            {
                _newPassword = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// One purchasable plan. Price is stored as a string, so no numeric rounding happens here.
    /// Currency starts from StringTable.GetText6, and the other fields start from
    /// StringTable.GetText4.
    /// </summary>
    public sealed class PayPlanOption
    {
        private string _displayName = StringTable.GetText4();

        private string _skuId = StringTable.GetText4();

        private string _planId = StringTable.GetText4();

        private string _price = StringTable.GetText4();

        private string _currency = StringTable.GetText6();

        private string _durationPeriod = StringTable.GetText4();

        private string _billingMode = StringTable.GetText4();

        private string _entitlementRule = StringTable.GetText4();

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }

        public string SkuId
        {
            get
            {
                return _skuId;
            }
            set
            {
                _skuId = value;
            }
        }

        public string PlanId
        {
            get
            {
                return _planId;
            }
            set
            {
                _planId = value;
            }
        }

        public string Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
            }
        }

        public string Currency
        {
            get
            {
                return _currency;
            }
            set
            {
                _currency = value;
            }
        }

        public string DurationPeriod
        {
            get
            {
                return _durationPeriod;
            }
            set
            {
                _durationPeriod = value;
            }
        }

        public string BillingMode
        {
            get
            {
                return _billingMode;
            }
            set
            {
                _billingMode = value;
            }
        }

        public string EntitlementRule
        {
            get
            {
                return _entitlementRule;
            }
            set
            {
                _entitlementRule = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Payment catalogue and membership state. Plans starts as an empty list, so it can be
    /// enumerated without a null check unless the setter later assigns null.
    /// </summary>
    public sealed class PayPlanResponse
    {
        private bool _enabled;

        private string _billingMode = StringTable.GetText4();

        private string _error;

        private string _productName;

        private string _capabilityStatus;

        private bool _transactionQuerySupported;

        /// <summary>
        /// Exposed directly through Plans, so adding to the returned list changes this response's
        /// own list.
        /// </summary>
        private List<PayPlanOption> _plans = new List<PayPlanOption>();

        private string _membershipPlan = StringTable.GetText4();

        /// <summary>
        /// Nullable, so an absent expiry stays null instead of becoming DateTime.MinValue.
        /// </summary>
        private DateTime? _membershipExpiresAt;

        private bool _memberActive;

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
            }
        }

        public string ProductName
        {
            get
            {
                return _productName;
            }
            set
            {
                _productName = value;
            }
        }

        public string CapabilityStatus
        {
            get
            {
                return _capabilityStatus;
            }
            set
            {
                _capabilityStatus = value;
            }
        }

        public string BillingMode
        {
            get
            {
                return _billingMode;
            }
            set
            {
                _billingMode = value;
            }
        }

        public bool TransactionQuerySupported
        {
            get
            {
                return _transactionQuerySupported;
            }
            set
            {
                _transactionQuerySupported = value;
            }
        }

        public List<PayPlanOption> Plans
        {
            get
            {
                return _plans;
            }
            set
            {
                _plans = value;
            }
        }

        public string MembershipPlan
        {
            get
            {
                return _membershipPlan;
            }
            set
            {
                _membershipPlan = value;
            }
        }

        public DateTime? MembershipExpiresAt
        {
            get
            {
                return _membershipExpiresAt;
            }
            set
            {
                _membershipExpiresAt = value;
            }
        }

        public bool MemberActive
        {
            get
            {
                return _memberActive;
            }
            set
            {
                _memberActive = value;
            }
        }
    }
}
namespace Zennevio.License {
    /// <summary>
    /// Purchase input naming a single plan by its SkuId, which starts from StringTable.GetText4.
    /// </summary>
    public sealed class PayPurchaseRequest
    {
        private string _skuId = StringTable.GetText4();

        public string SkuId
        {
            get
            {
                return _skuId;
            }
            set
            {
                _skuId = value;
            }
        }
    }
}
