/*
 * Error id constants, with readable names built by reflection. On its first call GetDescription
 * fills a table from every public static field: each entry is keyed by the constant's value and
 * named by passing the field name through PascalCaseToSentence. Any id of CustomError or above
 * gets "CustomError".
 */
using Obmevia.Collections;
using Obmevia.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obmevia.Application
{
	/// <summary>
	/// 常见的错误类型。用于显示给用户。
	/// </summary>
	public static class FeedbackErrors
	{
		public const int None = 0;

		/// <summary>
		/// 请求格式错误。参数类型、格式有误。
		/// </summary>
		public const int RequestError = 400;

		/// <summary>
		/// 网络重复请求，请通过其他方式（如服务器或者应用程序事件，数据查询）来获取之前请求的结果。
		/// 用于映射Http状态码409（冲突）。
		/// </summary>
		public const int DuplicateRequest = 401;

		/// <summary>
		/// 身份验证（Authentication）失败，用户未登录。
		/// </summary>
		public const int AuthenticationRequired = 420;

		/// <summary>
		/// 权限（Authorization）验证失败，没有权限进行当前操作。
		/// </summary>
		public const int AuthorizationRequired = 410;

		/// <summary>
		/// 余额（社区硬币，虚拟货币）不足。用于对外暴露式功能。
		/// </summary>
		public const int NotEnoughCredit = 411;

		/// <summary>
		/// 访问被禁止。User-Agent不匹配。用于外部需要授权访问的接口。
		/// 用于映射Http状态码403（禁止）。
		/// </summary>
		public const int UserAgentDisallowed = 412;

		/// <summary>
		/// 请求的资源不存在。例如，ID查找一条记录不存在。
		/// </summary>
		public const int FeatureNotFound = 430;

		public const int ParameterInvalid = 440;

		/// <summary>
		/// 服务器内部业务处理失败。
		/// </summary>
		public const int ServiceError = 500;

		public const int TransportionFailed = 510;

		public const int ConnectionFailed = 511;

		public const int RequestSendError = 512;

		public const int ResponseRecieveError = 513;

		public const int ResponseInvalid = 514;

		public const int TemporaryError = 520;

		/// <summary>
		/// 自定义错误。前端直接显示 Error 文本。
		/// </summary>
		public const int CustomError = 1000;

		private static Dictionary<int, string> _descriptions;

		public static string GetDescription(int errorId)
		{
			var descriptions = _descriptions ?? (_descriptions = PopulateDescriptions());
			// Example: 401 is looked up and yields the converted name of DuplicateRequest, while
			// 1005 is not looked up and returns "CustomError".
			if (errorId < CustomError)
			{
				return descriptions.GetValueOrDefault(errorId);
			}

			return "CustomError";
		}

		private static Dictionary<int, string> PopulateDescriptions()
		{
			// Every public static field must be an int whose value no other field uses: the (int)
			// cast throws for any other type, and ToDictionary throws on a repeated key. The
			// IsPublic test leaves out the private _descriptions field.
			return typeof(FeedbackErrors)
				.GetTypeInfo()
				.DeclaredFields
				.Where(x => x.IsPublic && x.IsStatic && !x.IsSpecialName)
				.ToDictionary(x => (int)x.GetValue(null), x => x.Name.PascalCaseToSentence());
		}
	}
}
