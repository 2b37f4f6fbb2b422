using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using psadumpschema;
using psadumpschema.Types;
using Helm3;
using System.Text.RegularExpressions;
using System.Diagnostics;
using ForeignMigratorCore.Logger;
using System.Management;
using System.Web;
using System.Xml;

namespace HelmMigrator.Helm3Dumpers
{
	sealed class Utils
	{
		#region Help methods

		/// <summary>
		/// Concatinates non-empty strings from parameters array.
		/// </summary>
		/// <returns>Concatinated string.</returns>
		public static string ConcatNonEmpty(params string[] values)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string value in values)
			{
				if (!String.IsNullOrEmpty(value))
				{
					if (sb.Length != 0)
						sb.Append(", ");
					sb.Append(value);
				}
			}
			return sb.ToString();
		}

		#endregion
		
		#region Dump complex elements
		/// <summary>
		/// Parse Zalnotor ContactInfo.
		/// </summary>
		public static PInfo[] DumpAccountDetails(Helm3.CUser user, out string accountDetailsChange)
		{
			// Each field that fails validation is truncated, replaced or dropped, and the reason
			// is added to sb.
			List<PInfo> infosList = new List<PInfo>();
			StringBuilder sb = new StringBuilder();
			accountDetailsChange = null;

			// Dump  username
			AddNonEmptyInfo(infosList, PInfoName.PINFO_NAME, user.FullName);

			// Dump address
			string fullAddrees = ConcatNonEmpty(user.Address1, user.Address2, user.Address3);
			// Empty or null addresses pass and are then skipped by AddNonEmptyInfo.
			if (IsValidLength(fullAddrees, 255))// Max lenght
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_ADDRESS, fullAddrees);
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_ADDRESS, fullAddrees.Substring(0, 255));
				sb.AppendFormat("Address '{0}' is not valid and will be truncated to '{1}'. ",
								fullAddrees, fullAddrees.Substring(0, 255));
			}

			// Dump phone
			string phone = user.MobilePhone;
			// Mobile phone is tried first, then work, then home.
			if (String.IsNullOrEmpty(phone))
				phone = user.WorkPhone;
			if (String.IsNullOrEmpty(phone))
				phone = user.HomePhone;

			if (IsValidLength(phone, 60)) 
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_PHONE, phone);
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_PHONE, phone.Substring(0, 60));
				sb.AppendFormat("Phone '{0}' is not valid and will be truncated to '{1}'. ",
								phone, phone.Substring(0, 60));
			}

			// Dump email
			string email = user.PrimaryEmail;
			if (String.IsNullOrEmpty(email))
				email = user.SecondaryEmail;
			AddNonEmptyInfo(infosList, PInfoName.PINFO_EMAIL, email);
			
			// Dump company
			if (IsValidLength(user.CompanyName, 255))// Max lenght
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_COMPANY, user.CompanyName);
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_COMPANY, user.CompanyName.Substring(0, 255));
				sb.AppendFormat("Company name '{0}' is not valid and will be truncated to '{1}'. ",
								user.CompanyName, user.CompanyName.Substring(0, 255));
			}
			
			// Dump fax
			if (IsValidFax(user.FaxNumber))
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_FAX, user.FaxNumber);
			}
			else
			{
				sb.AppendFormat("Fax '{0}' is not valid; fax will be removed. ", user.FaxNumber);
			}
			
			// Dump state
			bool isValidState = IsValidState(user.County, user.CountryCode);
			// If the state is invalid, country and state are both replaced, so the pair stays
			// consistent.
			if (isValidState)
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_COUNTRY, user.CountryCode);
				AddNonEmptyInfo(infosList, PInfoName.PINFO_STATE, user.County);
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_COUNTRY, "AF");
				AddNonEmptyInfo(infosList, PInfoName.PINFO_STATE, "Unknown");
				sb.AppendFormat("State '{0}' is not valid for '{1}' country; the country will be " +
					"changed from '{1}' to 'AF', the state will be changed from '{0}' to 'Unknown'. ",
								user.County, user.CountryCode);
			}
			
			// Dump city
			if (IsValidLength(user.Town, 50))
			{
				// A one-letter city gets a note in sb but is not exported; an empty one is left out.
				if (!String.IsNullOrEmpty(user.Town) && user.Town.Length < 2)
				{
					sb.AppendFormat("City name '{0}' cannot be shorter than 2 characters", user.Town);
				}
				else
				{
					AddNonEmptyInfo(infosList, PInfoName.PINFO_CITY, user.Town);
				}
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_CITY, user.Town.Substring(0, 50));
				sb.AppendFormat("City name '{0}' is not valid and will be truncated to '{1}'. ",
								user.Town, user.Town.Substring(0, 50));
			}

			// Dump postal code
			if (IsValidZip(user.PostCode, user.CountryCode))
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_POSTAL_CODE, user.PostCode);
			}
			else
			{
				AddNonEmptyInfo(infosList, PInfoName.PINFO_POSTAL_CODE, "00000");
				sb.AppendFormat("ZIP code '{0}' is not valid for '{1}' country; the code will be changed from '{0}' to '00000'. ",
								user.PostCode, user.CountryCode);
			}
			
			// Every adjustment message is also stored in the dump as conflicting info, not only
			// returned to the caller.
			if (sb.Length > 0)
			{
				accountDetailsChange = "Some account detail fields were changed: " + sb.ToString();
				AddNonEmptyInfo(infosList, PInfoName.PINFO_CONFLICTING_INFO, accountDetailsChange);
			}
			
			return infosList.ToArray();
		}

		/// <summary>
		/// Null and empty strings count as valid, so callers must also accept empty values.
		/// </summary>
		private static bool IsValidLength(string str, int length)
		{
			if (String.IsNullOrEmpty(str))
			{
				return true;
			}
			else
			{
				if (str.Length > length)
					return false;
				else
					return true;
			}
		}

		private static bool IsValidFax(string faxNumber)
		{
			if (String.IsNullOrEmpty(faxNumber))
				return true;
			if (faxNumber.Length > 60)
				return false;
			// This check is reached only for the single-character value "-", because empty input
			// has already returned.
			if (faxNumber == "" || faxNumber == "-")
				return false;

			// Only digits, parentheses, hyphens, plus, commas, dots and whitespace are allowed.
			if (Regex.IsMatch(faxNumber, @"^[0-9\(\)\-\+,\.\s]+$"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}


		/// <summary>
		/// Keys are lowercase full names and values are two-letter codes; some codes, such as AE,
		/// appear more than once.
		/// </summary>
		private static Dictionary<string, string> USStates = new Dictionary<string, string>()
		{
			{"alaska", "AK"},
			{"alabama", "AL"},
			{"american samoa", "AS"},
			{"arkansas", "AR"},
			{"arizona", "AZ"},
			{"california", "CA"},
			{"colorado", "CO"},
			{"connecticut", "CT"},
			{"delaware", "DE"},
			{"federated states of micronesia", "FM"},
			{"florida", "FL"},
			{"georgia", "GA"},
			{"guam", "GU"},
			{"hawaii", "HI"},
			{"iowa", "IA"},
			{"idaho", "ID"},
			{"illinois", "IL"},
			{"indiana", "IN"},
			{"kansas", "KS"},
			{"kentucky", "KY"},
			{"louisiana", "LA"},
			{"massachusetts", "MA"},
			{"maryland", "MD"},
			{"maine", "ME"},
			{"marshall islands", "MH"},
			{"michigan", "MI"},
			{"minnesota", "MN"},
			{"missouri", "MO"},
			{"mississippi", "MS"},
			{"montana", "MT"},
			{"north carolina", "NC"},
			{"north dakota", "ND"},
			{"northern mariana islands", "MP"},
			{"nebraska", "NE"},
			{"new hampshire", "NH"},
			{"new jersey", "NJ"},
			{"new mexico", "NM"},
			{"nevada", "NV"},
			{"new york", "NY"},
			{"ohio", "OH"},
			{"oklahoma", "OK"},
			{"oregon", "OR"},
			{"pennsylvania", "PA"},
			{"palau", "PW"},
			{"puerto rico", "PR"},
			{"rhode island", "RI"},
			{"south carolina", "SC"},
			{"south dakota", "SD"},
			{"tennessee", "TN"},
			{"texas", "TX"},
			{"utah", "UT"},
			{"virginia", "VA"},
			{"vermont", "VT"},
			{"virgin islands", "VI"},
			{"washington", "WA"},
			{"wisconsin", "WI"},
			{"west virginia", "WV"},
			{"wyoming", "WY"},
			{"district of columbia", "DC"},
			{"armed forces africa", "AE"},
			{"armed forces americas", "AA"},
			{"armed forces canada", "AE"},
			{"armed forces europe", "AE"},
			{"armed forces middle east", "AE"},
			{"armed forces pacific", "AP"},
		};

		private static Dictionary<string, string> CAStates = new Dictionary<string, string>()
		{
			{ "alberta", "AB" },
			{ "british columbia", "BC" },
			{ "manitoba", "MB" },
			{ "new brunswick", "NB" },
			{ "newfoundland", "NF" },
			{ "nova scotia", "NS" },
			{ "northwest territories", "NT" },
			{ "nunavut", "NU" },
			{ "ontario", "ON" },
			{ "prince edward island", "PE" },
			{ "quebec", "QC" },
			{ "saskatchewan", "SK" },
			{ "yukon", "YT" },
		};
		
		/// <summary>
		/// A US or CA state matches by full name, ignoring case, or by its code. Other countries
		/// only need 50 characters or fewer. A null country throws when the state is non-empty.
		/// </summary>
		private static bool IsValidState(string state, string country)
		{
			if (String.IsNullOrEmpty(state))
				return true;
			else
			{
				Dictionary<string, string> states;
				if (country.Equals("US", StringComparison.InvariantCultureIgnoreCase))
				{
					states = USStates;
				}
				else if (country.Equals("CA", StringComparison.InvariantCultureIgnoreCase))
				{
					states = CAStates;
				}
				else
				{
					return (state.Length <= 50);
				}

				return states.ContainsKey(state.ToLower()) || states.ContainsValue(state.ToUpper());
			}
		}
		
		/// <summary>
		/// US ZIP codes must be 12345 or 12345-6789. Elsewhere any code up to 10 characters is
		/// accepted. A null country throws when the ZIP is non-empty.
		/// </summary>
		private static bool IsValidZip(string zipCode, string country)
		{
			if (String.IsNullOrEmpty(zipCode))
				return true;

			if (country.Equals("US", StringComparison.InvariantCultureIgnoreCase))
			{
				if (Regex.IsMatch(zipCode, @"^\d{5}$") || Regex.IsMatch(zipCode, @"^\d{5}-\d{4}$"))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return zipCode.Length <= 10;
			}
		}

		/// <summary>
		/// Returns Password item for plain text password
		/// </summary>
		public static Password DumpPlainPassword(string plainPassword)
		{
			return new Password(plainPassword) { type = new PasswordTypeEntity(PasswordType.PT_Plain) };
		}

		/// <summary>
		/// Returns DumpObject or null if date is null.
		/// </summary>
		public static CDate DumpDate(DateTime? date)
		{
			if (date == null)
				return null;

			return new CDate(date.Value);
		}

		/// <summary>
		/// Dumps one Zalnotor resource item.
		/// </summary>
		/// <returns>Dumps one Zalnotor resource item.</returns>
		public static TemplateItem CreateTemplateItem(TemplateItemName name, object value)
		{
			// Booleans are written as "true" or "false" in lowercase, not "True" or "False".
			string strValue = value.ToString();
			if (value is bool)
				strValue = strValue.ToLower();
			return new TemplateItem(strValue)
			{
				name = new TemplateItemNameEntity(name)
			};
		}

		private static Comparison<TemplateItem> sortByName = CompareByName;
		
		/// <summary>
		/// Sorts <c>TemplateItem</c>s in a list using name as a key.
		/// </summary>
		/// <param name="items">List of <c>TemplateItem<c>s.</param>
		public static void SortTemplateItems(List<TemplateItem> items)
		{
			items.Sort(sortByName);
		}

		/// <summary>
		/// Compares two lists of <c>TemplateItem</c>s.
		/// </summary>
		/// <returns>True if items' name and value of both lists are equal.</returns>
		public static bool SortedTemplateItemsEqual(List<TemplateItem> x, List<TemplateItem> y)
		{
			if (x.Count != y.Count)
				return false;

			for (int i = 0; i < x.Count; ++i)
			{
				TemplateItem xi = x[i], yi = y[i];
				if (xi.name.Value != yi.name.Value
					|| xi.Value != yi.Value)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Alternative sorting method.
		/// </summary>
		private static int CompareByName(TemplateItem x, TemplateItem y)
		{
			// Items are ordered by the numeric value of the name enum.
			return ((int)x.name.Value).CompareTo((int)y.name.Value);
		}
		
		/// <summary>
		/// Create dmp status object.
		/// </summary>
		public static Status CreateEnabledStatus()
		{
			// An enabled status is marked by the presence of an empty enabled element.
			return new Status()
			{
				enabled = new DumpObject()
			};
		}

		/// <summary>
		/// Create dmp status object.
		/// </summary>
		public static Status CreateDisabledStatus(DisabledByName disabledBy)
		{
			return new Status()
			{
				disabledBy = new DisabledBy[]
				{
					new DisabledBy()
					{
						name = new DisabledByNameEntity(disabledBy)
					}
				}
			};
		}
		
		public static Ip DumpIp(CIPAddress helmIp)
		{
			return new Ip()
			{
				ipAddress = new CIpAddress(helmIp.Address),
				ipType = new IpTypeEntity(helmIp.IsDedicated ? IpType.IP_DEDICATED : IpType.IP_SHARED)
			};

		}

		public static Ip DumpIp(string ipAddress)
		{
			return DumpIp(CIPAddress.Get(ipAddress));
		}
		/// <summary>
		/// Base64-encodes payload for serialization.
		/// </summary>
		public static string EncodeToBase64(string toEncode)
		{
			byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
			return System.Convert.ToBase64String(toEncodeAsBytes);
		}

		/// <summary>
		/// Trims '/' and '\' chars from start and end of the passed string
		/// </summary>
		/// <param name="str">An entering string</param>
		/// <returns>Trimmed string</returns>
		public static string TrimSlashes(string str)
		{
			return str.Trim(new char[] { '/', '\\' });
		}

		/// <summary>
		/// Helm limits are restricted to less than 999999999, this helper function clamps the value of a limit to this max value.
		/// </summary>
		/// <param name="value">The initial limit value</param>
		public static long ClampLimitValue(long value)
		{
			// Example: 5000000000 becomes 999999999. Negative values pass through unchanged.
			return Math.Min(value, Const.MaximumLimitValue);
		}
		
		/// <summary>
		/// Avoid remote file copy or registry edit due to too complex auth issues.
		/// </summary>
		public static string PathToUNC(string serverName, string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			// Only drive-letter absolute paths are accepted; a UNC or relative path throws.
			if (path.Length < 3 || !Char.IsLetter(path[0]) || path.Substring(1, 2) != @":\")
				throw new ArgumentException("'path' must be local absolute path with drive letter");

			char driveLetter = path[0];
			string rest = path.Substring(3);

			return string.Format(@"\\{0}\{1}$\{2}", serverName, driveLetter, rest);
		}

		/// <summary>
		/// Runs remote process through WMI
		/// </summary>
		public static uint ExecuteRemoteCommand(string server, string command)
		{
			ConnectionOptions options = new ConnectionOptions();
			options.Impersonation = ImpersonationLevel.Impersonate;
			options.Authentication = AuthenticationLevel.PacketPrivacy;
			options.EnablePrivileges = true;

			Logger.Info(String.Format("Connect to WMI service at {0}", server));
			ManagementScope scope = new ManagementScope(String.Format(@"\\{0}\root\cimv2", server), options);
			ManagementPath path = new ManagementPath("Win32_Process");

			scope.Connect();
			ManagementClass processClass = new ManagementClass(scope, path, new ObjectGetOptions());

			uint exitCode = uint.MaxValue;
			ManualResetEvent mre = new ManualResetEvent(false);
			// Exit codes of the processes that stop before Create has returned the ID.
			Dictionary<uint, uint> earlyStops = new Dictionary<uint, uint>();

			// The watcher starts before the process is created, so a very short process cannot end
			// before its stop event is watched for.
			WqlEventQuery query = new WqlEventQuery("Win32_ProcessStopTrace");
			using (mre)
			using (ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query))
			{
				uint processId = uint.MaxValue;

				// Until processId is assigned after Create, it holds uint.MaxValue: the stops seen
				// before that point are kept, and the one of the process is taken once its ID is known.
				watcher.EventArrived += delegate(object sender, EventArrivedEventArgs args)
				{
					lock (earlyStops)
					{
						if (processId == uint.MaxValue)
						{
							earlyStops[(uint)args.NewEvent.Properties["ProcessId"].Value] = (uint)args.NewEvent.Properties["ExitStatus"].Value;
							return;
						}
					}
					if ((uint)args.NewEvent.Properties["ProcessId"].Value == processId)
					{
						exitCode = (uint)args.NewEvent.Properties["ExitStatus"].Value;
						Logger.Debug(String.Format("Event received, exit code: {0}", exitCode));
						mre.Set();
					}
				};

				Logger.Debug("Start watching for process termination events.");
				watcher.Start();

				Logger.Info("Start remote command: {0}", command);
				ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
				inParams["CommandLine"] = command;

				ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
				uint status = (uint)outParams["returnValue"];
				if (status != 0)
					throw new Exception(String.Format("Can't start following command on {0}, code={1}: {2}", server, status, command));

				lock (earlyStops)
				{
					processId = (uint)outParams["processId"];
					if (earlyStops.TryGetValue(processId, out exitCode))
						mre.Set();
				}
				Logger.Debug(String.Format("Remote process ID: {0}", processId));

				Logger.Debug("Wait for process to terminate");
				// There is no timeout; if no stop event arrives, this call waits forever.
				mre.WaitOne();

				watcher.Stop();
			}

			Logger.Info(String.Format("Process terminated with exit code {0}", exitCode));
			return exitCode;
		}

		/// <summary>
		/// Determines whether the service is located on this machine.
		/// </summary>
		public static bool IsServiceLocal(CService service)
		{
			CServer server = CServer.Get(service.ServerId);
			return server.MachineName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Creates new XML element, appends it to the end of the children list of the specified 
		/// parent and returns a reference to the new element.
		/// </summary>
		/// <param name="parent">The node to which new element should be add to.</param>
		/// <param name="elementName">The name of the element to create.</param>
		/// <returns>New child element.</returns>
		public static XmlElement AddElement(XmlNode parent, string elementName)
		{
			// An XmlDocument has no OwnerDocument, so a document parent has to create the element
			// itself.
			XmlElement element = (parent is XmlDocument) ?
				((XmlDocument)parent).CreateElement(elementName) :
				parent.OwnerDocument.CreateElement(elementName);
			parent.AppendChild(element);
			return element;
		}
		
		/// <summary>
		/// Generates random password containing both letters and numbers.
		/// </summary>
		public static string GenerateUserPassword(string username, int length, Random rnd)
		{
			string newPassword;
			char[] passChars = new char[length];
			byte[] randomBytes = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				// A password is generated again whenever it contains the username or is contained
				// in it.
				do
				{
					const string passCharSet = "abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

					for (int i = 0; i != length; ++i)
					{
						rng.GetBytes(randomBytes);
						// The modulo over 62 characters gives a very slight bias toward some
						// characters; this is accepted here.
						passChars[i] = passCharSet[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)passCharSet.Length)];
					}

					newPassword = new String(passChars);
				} while (newPassword.Contains(username) || username.Contains(newPassword));
			}
			return newPassword;
		}

		/// <summary>
		/// Restrict password to accept characters 0..127 except '.
		/// </summary>
		public static string TransformPassword(string username, string password, out string change)
		{
			string transformed = null;
			change = null;

			if (!String.IsNullOrEmpty(password))
			{
				// Recover HTML-encoded(&#...;) characters
				password = Regex.Replace(password, @"&#\d{2,4};", delegate(Match x) { return HttpUtility.HtmlDecode(x.Value); });
				
				// Replace all restricted charaters by underscore
				StringBuilder tp = new StringBuilder();
				foreach (Char c in password)
				{
					// Character range is restricted to 0..127, single quote also restricted
					if (c <= 127 && c != '\'' && c != ' ')
						tp.Append(c);
					else
						tp.Append('_');
				}
				transformed = tp.ToString();
				
				// Number of non-underscore characters
				int corrected = transformed.Replace("_", "").Length;

				// Adjust too short password manually to avoid validation error
				if (transformed.Length < 5)
				{
					if (transformed == password)
					{
						transformed += new string('_', 5 - transformed.Length);
						change = String.Format("Underscores will be appended to make password {0} characters length.", 5);
					}
					else
					{
						// If user insulted us, generate another one
						transformed = null;
						change = null;
					}
				}
				// Act less fun in other cases
				else if (transformed != password)
				{
					// A password with fewer than 4 characters that survived replacement is treated
					// as unusable and replaced with a random one.
					if (corrected < 4)
					{
						// If user insulted us, generate another one
						transformed = null;
						change = null;
					}
					else
					{
						change = "Spaces, single quotes and national alphabet characters will be replaced with underscore.";
					}
				}
			}

			// Corrected or non-existent password
			if (transformed == null || transformed.Contains(username) || username.Contains(transformed))
			{
				// Empty password has been specified. Adding the random one instead.
				transformed = GenerateUserPassword(username, 12, new Random());
				change = "New random password will be generated.";
			}
			
			return transformed;
		}


		/// <summary>
		/// Null and empty values are left out of the dump rather than written as empty fields.
		/// </summary>
		private static void AddNonEmptyInfo(IList<PInfo> infos, PInfoName name, string value)
		{
			if (!String.IsNullOrEmpty(value))
			{
				infos.Add(new PInfo(name, value));
			}
		}

		#endregion
	}
}
