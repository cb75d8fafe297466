/*
 * Shows the account panel on the Grasshopper canvas: a component with no inputs or outputs whose
 * custom attributes read its sign-in state, profile and usage, and call its sign-in, sign-out,
 * browser and feedback methods. Profile and usage come from two authorised GET requests that are
 * parsed from JSON into UserData and UsageData. Because those awaits use ConfigureAwait(false),
 * every repaint goes through RefreshPanel, which moves it onto the Rhino UI thread. The two static
 * change events are subscribed only while the component sits in a document.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using GrasshopperAI.Auth;
using GrasshopperAI.Resources;
using GrasshopperAI.Services;
using GrasshopperAI.UI;
using GrasshopperAI.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GrasshopperAI.Components
{
    /// <summary>
    /// Filled from the profile response's name and plan fields; a field that is absent becomes
    /// null.
    /// </summary>
    public class UserData
    {
        public string Name { get; set; }
        public string Plan { get; set; }
    }

    /// <summary>
    /// Filled from the usage response; a field that is absent becomes 0 or false instead of failing
    /// the whole load.
    /// </summary>
    public class UsageDetails
    {
        public int Used { get; set; }
        public int Limit { get; set; }
        public double Percentage { get; set; }
        public int ResetsIn { get; set; }
        public bool IsUnlimited { get; set; }
    }

    public class UsageData
    {
        public UsageDetails Usage { get; set; }
    }

    /// <summary>
    /// Sign-in, plan and usage panel. Profile and usage are loaded when it is placed while signed
    /// in, after a sign-in, and whenever the session or the usage changes.
    /// </summary>
    public class DashboardComponent : GH_Component
    {
        public DashboardComponent()
            : base("Dashboard", "Dashboard", "Sign in to Planaria and see your plan and usage", "Planaria", "Tools")
        {
        }

        /// <summary>
        /// Grasshopper matches saved instances to this component type by this id, so it must stay
        /// the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7D3E5A10-2B4C-4E8F-9A61-3C5D7E9F1B24");

        protected override Bitmap Icon => IconResources.DashboardIcon;

        public bool IsLoggedIn => AuthService.Instance.IsLoggedIn;

        /// <summary>
        /// True only while StartLoginAsync awaits the browser sign-in and the data load that
        /// follows it; the finally block clears it even if either step throws.
        /// </summary>
        public bool IsLoggingIn { get; private set; }

        public string UserEmail => AuthService.Instance.UserEmail;

        public string PluginVersion => VersionTracker.VersionString;

        /// <summary>
        /// Null until the first successful load, and set back to null on sign-out.
        /// </summary>
        public UserData UserData { get; private set; }

        public UsageData UsageData { get; private set; }

        /// <summary>
        /// Read and written by the attributes: 0 sign-in, 1 sign out, 3 dashboard, 4 upgrade,
        /// 5 feedback, 6 login-code link, -1 none.
        /// </summary>
        public int HoverButtonIndex { get; set; } = -1;

        /// <summary>
        /// OnPingDocument gives null once the component has left its document, so this is false
        /// then.
        /// </summary>
        public bool CanRefreshUI() => OnPingDocument() != null;

        public override void CreateAttributes()
        {
            m_attributes = new DashboardComponentAttributes(this);
        }

        /// <summary>
        /// With no parameters and an empty SolveInstance, the component computes nothing; events
        /// and the attributes drive all of its work.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // These events are static, so RemovedFromDocument must remove both handlers, or a
            // removed component would keep reloading data.
            AuthService.AuthStateChanged += OnSessionOrUsageChanged;
            PlanariaApiService.UsageChanged += OnSessionOrUsageChanged;
            // Fire-and-forget: LoadUserDataAsync catches its own exceptions, so none goes
            // unobserved here.
            if (IsLoggedIn) _ = LoadUserDataAsync();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            AuthService.AuthStateChanged -= OnSessionOrUsageChanged;
            PlanariaApiService.UsageChanged -= OnSessionOrUsageChanged;
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// One handler serves both events: when signed in, both profile and usage are reloaded;
        /// otherwise both are cleared and the panel is repainted empty.
        /// </summary>
        private void OnSessionOrUsageChanged(object sender, EventArgs e)
        {
            if (IsLoggedIn)
            {
                _ = LoadUserDataAsync();
            }
            else
            {
                UserData = null;
                UsageData = null;
                RefreshPanel();
            }
        }

        public async Task<bool> StartLoginAsync()
        {
            IsLoggingIn = true;
            try
            {
                bool success = await AuthService.Instance.LoginWithBrowserAsync().ConfigureAwait(false);
                // The data is loaded before true is returned, so the caller already has the
                // profile when sign-in succeeds.
                if (success) await LoadUserDataAsync().ConfigureAwait(false);
                return success;
            }
            finally
            {
                IsLoggingIn = false;
            }
        }

        public void Logout()
        {
            AuthService.Instance.Logout();
            // Clears the cached data right after the service sign-out, so nothing from the old
            // account remains readable.
            UserData = null;
            UsageData = null;
        }

        public void OpenDashboard() => AuthService.OpenInBrowser($"{AuthService.ApiBaseUrl}/dashboard");

        public void OpenBilling() => AuthService.OpenInBrowser($"{AuthService.ApiBaseUrl}/dashboard/billing");

        public async Task<bool> SubmitFeedbackAsync(string message)
        {
            // Gives false if no valid token can be obtained. Network exceptions from the POST are
            // not caught here and reach the caller.
            if (!await AuthService.Instance.EnsureValidTokenAsync().ConfigureAwait(false)) return false;
            // For example, "Nice tool" is sent as the body {"message":"Nice tool"}.
            var content = new StringContent(JsonConvert.SerializeObject(new { message }), Encoding.UTF8, "application/json");
            var response = await SharedHttpClient.PostAsync($"{AuthService.ApiBaseUrl}/api/feedback", content, withAuth: true).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Loads /api/user/profile and /api/usage; a failed call leaves what was shown before.
        /// </summary>
        public async Task LoadUserDataAsync()
        {
            try
            {
                // Returning here also skips the repaint at the end, so the panel keeps whatever it
                // showed.
                if (!await AuthService.Instance.EnsureValidTokenAsync().ConfigureAwait(false)) return;

                // A non-success status gives null and keeps the previous UserData, and usage is
                // still requested. A thrown network or parse error jumps to the catch and skips
                // the usage request.
                var profile = await GetJsonAsync("/api/user/profile").ConfigureAwait(false);
                if (profile != null)
                {
                    UserData = new UserData
                    {
                        Name = profile["name"]?.ToString(),
                        Plan = profile["plan"]?.ToString()
                    };
                }

                var usage = await GetJsonAsync("/api/usage").ConfigureAwait(false);
                if (usage != null)
                {
                    // For example, {"used":12,"limit":50,"percentage":24,"resetsIn":86400} gives
                    // Used 12, Limit 50, Percentage 24.0, ResetsIn 86400 and IsUnlimited false,
                    // because "unlimited" is absent.
                    UsageData = new UsageData
                    {
                        Usage = new UsageDetails
                        {
                            Used = usage["used"]?.Value<int>() ?? 0,
                            Limit = usage["limit"]?.Value<int>() ?? 0,
                            Percentage = usage["percentage"]?.Value<double>() ?? 0,
                            ResetsIn = usage["resetsIn"]?.Value<int>() ?? 0,
                            IsUnlimited = usage["unlimited"]?.Value<bool>() ?? false
                        }
                    };
                }
            }
            catch (Exception)
            {
                // Best-effort: the panel keeps its last data.
            }
            // Reached after a full or partial load and after a caught failure, so the panel always
            // redraws with what it has.
            RefreshPanel();
        }

        private static async Task<JObject> GetJsonAsync(string endpoint)
        {
            var response = await SharedHttpClient.GetAsync(AuthService.ApiBaseUrl + endpoint, withAuth: true).ConfigureAwait(false);
            // A non-success status gives null instead of throwing. JObject.Parse throws if the
            // body is not a JSON object, and the caller's catch handles that.
            if (!response.IsSuccessStatusCode) return null;
            return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        private void RefreshPanel()
        {
            // Continuations after ConfigureAwait(false) can run on a pool thread, so the layout
            // and canvas are touched only on the UI thread. The null checks cover a component
            // without attributes and a session without an active canvas.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Attributes?.ExpireLayout();
                Instances.ActiveCanvas?.Refresh();
            }));
        }
    }
}
