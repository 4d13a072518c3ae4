/*
 * Two types live here: a mutable options class and an immutable status record. The options class
 * takes its defaults from StringTable and the assembly version, and offers helpers that hash a
 * build file and choose a server public key. The status record derives its access and display
 * properties from Role, State and MembershipPlan. In CanUse, an admin may use the features in
 * every state except 未初始化, 会话失效 and 账号停用, while any other role needs 正常 or 离线宽限.
 */
#nullable enable
using System;
using Dpapi;
using Localization;

namespace Zennevio.License
{
	/// <summary>
	/// 启动、心跳和账号保活共享的授权配置。
	/// </summary>
	public sealed class LicenseOptions
	{
		/// <summary>
		/// Backing field for ServerPublicKey. It stays null until set, and ResolvePublicKey treats
		/// null or whitespace as not configured.
		/// </summary>
		private string? so;

		/// <summary>
		/// 返回授权服务端的默认根地址，作为 ServerUrl 的初始值。
		/// </summary>
		private static string DefaultServerUrl()
		{
			// The sh field initializer calls this once for each new instance.
			return StringTable.GetText51();
		}

		/// <summary>
		/// 计算指定文件的 SHA256 哈希并以十六进制字符串返回。
		/// 文件无法读取时返回默认值。
		/// </summary>
		public static string ComputeBuildHash(string path)
		{
			// Only IOException and UnauthorizedAccessException are caught, so other exceptions,
			// such as one for an invalid path argument, reach the caller.
			try
			{
				System.IO.FileStream fileStream = System.IO.File.OpenRead(path);
				try
				{
					// The open stream goes to ComputeSha256 and its result to ToHexString, and the
					// finally block closes the file even if either call throws.
					return GeneralHelpers.ToHexString(GeneralHelpers.ComputeSha256(fileStream));
				}
				finally
				{
					if (fileStream != null)
					{
						((IDisposable)fileStream).Dispose();
					}
				}
			}
			catch (System.IO.IOException)
			{
				// A missing or locked file gives the GetText4 text, which is also the initial
				// value of BuildHash.
				return StringTable.GetText4();
			}
			catch (UnauthorizedAccessException)
			{
				return StringTable.GetText4();
			}
		}

		/// <summary>
		/// 客户端心跳间隔。
		/// </summary>
		public System.TimeSpan HeartbeatInterval { get; set; } = System.TimeSpan.FromSeconds(30.0);

		/// <summary>
		/// 网络暂时不可达时允许的最长离线宽限期。
		/// </summary>
		public System.TimeSpan OfflineGrace { get; set; } = System.TimeSpan.FromMinutes(2.0);

		/// <summary>
		/// 允许本机时间和服务器时间之间的最大偏差。
		/// </summary>
		public System.TimeSpan MaxClockSkew { get; set; } = System.TimeSpan.FromMinutes(10.0);

		/// <summary>
		/// 是否强制校验服务端授权响应签名。
		/// </summary>
		public bool RequireSignature { get; set; } = true;

		/// <summary>
		/// 显式配置的服务端公钥。
		/// 优先级高于内置的公钥资源。
		/// </summary>
		public string? ServerPublicKey
		{
			get
			{
				return so;
			}
			set
			{
				so = value;
			}
		}

		/// <summary>
		/// 客户端版本号。
		/// 默认从当前程序集版本读取。
		/// </summary>
		public string ClientVersion { get; set; } = typeof(LicenseOptions).Assembly.GetName().Version?.ToString(3) ?? StringTable.GetText54();

		/// <summary>
		/// 授权服务器根地址。
		/// </summary>
		public string ServerUrl {
			// Reads sh, which already holds the DefaultServerUrl value when the instance is
			// constructed.
			get {
				return sh;
			}
			set {
				sh = value;
			}
		}

		/// <summary>
		/// 本地安装包或主程序文件的 SHA256 哈希。
		/// </summary>
		public string BuildHash { get; set; } = StringTable.GetText4();

		/// <summary>
		/// 本地授权档案目录。
		/// 默认位于当前用户的应用数据目录下。
		/// </summary>
		public string StoreDirectory { get; set; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.GetText26());

		/// <summary>
		/// Field initializers run in declaration order before the constructor body, so sh is set
		/// even though it is declared after the property that uses it.
		/// </summary>
		private string sh = DefaultServerUrl();

		/// <summary>
		/// 返回最终生效的授权服务端公钥。
		/// 优先使用显式配置；未配置时依次读取内置公钥资源，均不可用时返回 null。
		/// </summary>
		public string? ResolvePublicKey()
		{
			// An explicit key wins only if it contains non-whitespace text, so a blank string
			// falls through to the embedded resources.
			if (!string.IsNullOrWhiteSpace(ServerPublicKey))
			{
				return ServerPublicKey;
			}

			System.Reflection.Assembly assembly = typeof(LicenseOptions).Assembly;
			// Resource names are tried in array order, and the first one with non-blank content is
			// returned.
			string[] array = new string[2] { StringTable.GetText52(), StringTable.GetText53() };
			foreach (string name in array)
			{
				using System.IO.Stream? stream = assembly.GetManifestResourceStream(name);
				// A resource that is absent from the assembly is skipped without error.
				if (stream == null)
				{
					continue;
				}

				using System.IO.StreamReader streamReader = new System.IO.StreamReader(stream);
				string text = streamReader.ReadToEnd();
				// A resource that exists but is blank is also skipped, so the second name can
				// still supply the key.
				if (!string.IsNullOrWhiteSpace(text))
				{
					return text;
				}
			}

			// Reached only when neither the configured value nor any resource has text.
			return null;
		}
	}
	/// <summary>
	/// 返回给前端的授权状态。
	/// 它只包含账号状态信息，不会包含会话令牌、心跳密钥或服务端签名密钥。
	/// </summary>
	public sealed record LicenseStatus
	{
		/// <summary>
		/// 返回授权状态。
		/// 该状态表示客户端本地判断，不能替代服务端实时校验。
		/// </summary>
		public LicenseState State { get; init; }

		/// <summary>
		/// 当前登录账户。
		/// </summary>
		public string Username { get; init; } = StringTable.GetText4();

		/// <summary>
		/// 当前账户角色。
		/// </summary>
		public string Role { get; init; } = StringTable.GetText5();

		/// <summary>
		/// 当前会员方案代号。
		/// </summary>
		public string MembershipPlan { get; init; } = StringTable.GetText4();

		/// <summary>
		/// 会员到期时间，永久会员时为空。
		/// </summary>
		public System.Nullable<System.DateTime> MembershipExpiresAt { get; init; }

		/// <summary>
		/// 最近一次服务端确认时间。
		/// </summary>
		public System.Nullable<System.DateTime> LastVerifiedUtc { get; init; }

		/// <summary>
		/// 状态说明消息。
		/// </summary>
		public string Message { get; init; } = StringTable.GetText82();

		/// <summary>
		/// 服务端返回的客户端版本检查结果。
		/// </summary>
		public string VersionStatus { get; init; } = StringTable.GetText4();

		/// <summary>
		/// 服务端给出的最新版本号。
		/// </summary>
		public string LatestVersion { get; init; } = StringTable.GetText4();

		/// <summary>
		/// 当前角色是否为管理员。
		/// </summary>
		public bool IsAdmin => string.Equals(Role, StringTable.GetText21(), System.StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// 当前授权状态是否允许访问受保护功能。
		/// </summary>
		public bool CanUse => (IsAdmin && State != LicenseState.未初始化 && State != LicenseState.会话失效 && State != LicenseState.账号停用) || State == LicenseState.正常 || State == LicenseState.离线宽限;

		/// <summary>
		/// 当前会员方案的显示名称。
		/// </summary>
		public string PlanText => PlanName(MembershipPlan);

		/// <summary>
		/// 当前账户角色的显示名称。
		/// </summary>
		public string RoleText
		{
			get
			{
				// A null Role leaves role null, and string == then compares without throwing, so a
				// null Role falls through to the final text.
				string? role = Role?.ToLowerInvariant();
				if (role == StringTable.GetText21())
				{
					return StringTable.GetText56();
				}
				if (role == StringTable.GetText55())
				{
					return StringTable.GetText57();
				}
				// Any role that matches neither the GetText21 nor the GetText55 text gets this
				// default label.
				return StringTable.GetText58();
			}
		}

		/// <summary>
		/// 将服务端会员方案代号转换为界面文案。
		/// </summary>
		public static string PlanName(string? plan)
		{
			// The plan code is lowercased with the invariant culture, so the matches ignore the
			// casing of the code.
			string? key = plan?.ToLowerInvariant();
			if (key == StringTable.GetText59())
			{
				return StringTable.GetText63();
			}
			if (key == StringTable.GetText60())
			{
				return StringTable.GetText64();
			}
			if (key == StringTable.GetText61())
			{
				return StringTable.GetText65();
			}
			// A null or empty code gets the same label as the GetText62 code.
			if (key == StringTable.GetText62() || string.IsNullOrEmpty(key))
			{
				return StringTable.GetText66();
			}
			// An unknown code is returned unchanged in its original casing. The ! is sound because
			// a null plan makes key null, and that case is caught on the branch above.
			return plan!;
		}
	}

}
