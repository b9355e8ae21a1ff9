/*
 * Hosts the main application shell: a permission- and profile-filtered navigation panel and menu,
 * a company selector, a license badge, global search and a content area that shows one module view
 * at a time. Every navigation path checks the user's permission and then the license before
 * calling Navigate, which builds a fresh view for the key. A 30-second timer refreshes the license
 * and locks the session once the user has been idle for the configured number of minutes, using an
 * activity timestamp that input handlers keep updating. Locking, logout and the onboarding kiosk
 * all sign out, hide the window and require a new login. After login they rerun the same chain of
 * Refresh methods before showing the window again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxvoLor.App.Data.Models;
using IxvoLor.App.Services;
using IxvoLor.App.Views;

namespace IxvoLor.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gold background for the nav button whose Tag matches the current module key; Navigate
        /// swaps it with _normal on every call.
        /// </summary>
        private readonly Brush _selected = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDAA3A"));
        private readonly Brush _normal = Brushes.Transparent;
        /// <summary>
        /// True while RefreshCompanySelector is replacing the selector's items, so that the
        /// SelectionChanged events raised by that code are not treated as a user switching
        /// companies.
        /// </summary>
        private bool _refreshingCompanySelector;
        /// <summary>
        /// Ticks every 30 seconds, so an auto-lock fires up to 30 seconds after the idle limit is
        /// reached, and the license badge refresh runs at the same interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Time of the last mouse button, wheel or key input anywhere in the application; the idle
        /// check measures from this value.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;
        /// <summary>
        /// Set while LockSession or LaunchEmployeeOnboardingKiosk is running its sign-out and login
        /// sequence. Because that sequence shows modal dialogs, other calls can arrive in the
        /// meantime, and this flag makes them return without starting a second lock.
        /// </summary>
        private bool _locking;

        /// <summary>
        /// Builds the shell for the signed-in user, opens the Dashboard, hooks activity tracking
        /// and starts the idle timer.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // RefreshUserSecurity, RefreshCompany and the selector are filled before the first
            // Navigate call, so the initial page and button states reflect the current user and
            // company.
            RefreshUserSecurity();
            StyleNav();
            RefreshCompany();
            RefreshCompanySelector();
            RefreshLicense();
            Navigate("Dashboard");
            // The first-company setup dialog is deferred to Loaded because WPF only lets a window
            // become a dialog's Owner after it has been shown.
            Loaded += MainWindow_Loaded;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            // Window-level preview handlers catch input that is routed to this window before child
            // controls see it.
            PreviewMouseDown += (_, _) => TouchActivity();
            PreviewMouseWheel += (_, _) => TouchActivity();
            // Input inside owned modal dialogs also counts, through the application-wide input hook.
            System.Windows.Input.InputManager.Current.PreProcessInput += InputManager_PreProcessInput;
            // InputManager.Current is application-wide, so the handler is removed when the window
            // closes; otherwise it would keep a reference to this window and keep running.
            Closed += (_, _) => System.Windows.Input.InputManager.Current.PreProcessInput -= InputManager_PreProcessInput;
            _idleTimer.Tick += IdleTimer_Tick;
            _idleTimer.Start();
            // Closing is raised for the Exit menu, the title-bar close button and window closes
            // triggered by Application.Shutdown. Audit failures are swallowed so that logging
            // cannot stop the window from closing.
            Closing += (_, _) =>
            {
                try { AuditService.Log("LOGOUT", "Security", SessionService.Current?.Username ?? "", "IxvoLor closed"); }
                catch { }
            };
        }

        /// <summary>
        /// Counts any key press as activity and turns Ctrl+K into a shortcut that moves focus to
        /// the global search box.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            TouchActivity();
            // The bit test only requires Control to be among the held modifiers, so Ctrl+Shift+K
            // and Ctrl+Alt+K also match.
            if (e.Key == System.Windows.Input.Key.K && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                GlobalSearchBox.Focus();
                GlobalSearchBox.SelectAll();
                // Marking the event handled stops the K key from also reaching whichever control
                // had focus.
                e.Handled = true;
            }
        }

        private void TouchActivity()
        {
            _lastActivity = DateTime.Now;
        }

        /// <summary>
        /// Runs for input anywhere in the application, including modal dialogs that block this
        /// window's own preview events.
        /// </summary>
        private void InputManager_PreProcessInput(object sender, System.Windows.Input.PreProcessInputEventArgs e)
        {
            // Only button presses, wheel turns and key events count. Plain mouse movement arrives
            // as a different event type, so it does not keep the session awake.
            if (e.StagingItem.Input is System.Windows.Input.MouseButtonEventArgs or System.Windows.Input.MouseWheelEventArgs or System.Windows.Input.KeyEventArgs)
                TouchActivity();
        }

        /// <summary>
        /// Runs every 30 seconds. It refreshes the license, then locks the session if auto-lock is
        /// configured and the idle limit has been reached.
        /// </summary>
        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // The license refresh runs before the idle check, so it still happens when auto-lock
            // is off or a lock is already in progress.
            RefreshLicense();
            int minutes = UserSecurityService.AutoLockMinutes;
            // A value of zero or less means auto-lock is turned off.
            if (minutes <= 0 || _locking) return;
            // Example: with AutoLockMinutes set to 1 and the last input 65 seconds ago, the
            // condition is met and the title reads "IxvoLor locked after 1 minute of inactivity.";
            // with 5 minutes it reads "5 minutes".
            if (DateTime.Now - _lastActivity >= TimeSpan.FromMinutes(minutes))
                LockSession($"IxvoLor locked after {minutes} minute{(minutes == 1 ? "" : "s")} of inactivity.");
        }

        /// <summary>
        /// When no company name is stored yet, it runs the first-company setup wizard and then
        /// rebuilds the shell. The rebuild happens whatever the dialog returns.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only Company setting is what triggers the setup; any stored
            // name skips it.
            if (!string.IsNullOrWhiteSpace(SettingsService.Get("Company", ""))) return;
            // false selects the first-company mode of the setup window, unlike AddCompany_Click,
            // which passes createSeparateCompany: true.
            var setup = new NewCompanySetupWindow(false) { Owner = this };
            setup.ShowDialog();
            RefreshCompany();
            CompanyManagerService.RefreshActiveMetadata();
            RefreshCompanySelector();
            RefreshLicense();
            Navigate("Dashboard");
        }

        /// <summary>
        /// Applies the shared look to every nav button, enables each one from the user's navigation
        /// permission, then shows, hides and relabels profile-specific buttons and menu items.
        /// Profile names are compared as exact strings, so any other profile value falls into the
        /// default branches.
        /// </summary>
        private void StyleNav()
        {
            // Only Button children of NavPanel are styled and permission-gated here. Menu items
            // are never disabled, so menu clicks rely on the permission check in
            // MenuNavigate_Click.
            foreach (var b in NavPanel.Children.OfType<Button>())
            {
                b.Foreground = Brushes.White;
                b.Background = _normal;
                b.BorderThickness = new Thickness(0);
                b.Padding = new Thickness(12, 10, 8, 10);
                b.Margin = new Thickness(0, 1, 0, 1);
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.FontSize = 13;
                b.Cursor = System.Windows.Input.Cursors.Hand;
                // A button with no Tag is treated as the Dashboard button for both permission and
                // highlighting.
                string key = b.Tag?.ToString() ?? "Dashboard";
                // Disabled buttons are dimmed to 45% opacity so they stay visible but clearly
                // unavailable.
                b.IsEnabled = PermissionService.CanNavigate(key);
                b.Opacity = b.IsEnabled ? 1.0 : 0.45;
            }

            // Estimator and Scheduler appear only for the two profiles named here.
            bool pilotOrChecklist = BusinessProfileService.Current == "Construction & Trades" || BusinessProfileService.Current == "Cleaning / Janitorial";
            EstimatorNavButton.Visibility = pilotOrChecklist ? Visibility.Visible : Visibility.Collapsed;
            EstimatorMenuItem.Visibility = pilotOrChecklist ? Visibility.Visible : Visibility.Collapsed;
            SchedulerNavButton.Visibility = pilotOrChecklist ? Visibility.Visible : Visibility.Collapsed;
            SchedulerMenuItem.Visibility = pilotOrChecklist ? Visibility.Visible : Visibility.Collapsed;

            // Whether Jobs appears depends on the profile service's UsesJobs flag, not on a name
            // comparison made here.
            bool jobs = BusinessProfileService.UsesJobs;
            JobsNavButton.Visibility = jobs ? Visibility.Visible : Visibility.Collapsed;
            JobsCompanyMenuItem.Visibility = jobs ? Visibility.Visible : Visibility.Collapsed;
            JobsCustomerMenuItem.Visibility = jobs ? Visibility.Visible : Visibility.Collapsed;

            // For the trucking profile the Jobs entries are relabelled "Loads" and the Fleet
            // entries appear. Navigate makes the matching choice, opening TruckingLoadsView for
            // the Jobs key.
            bool trucking = BusinessProfileService.Current == "Trucking / Transport";
            JobsNavButton.Content = trucking ? "Loads" : "Jobs";
            JobsCompanyMenuItem.Header = trucking ? "Loads" : "Jobs";
            JobsCustomerMenuItem.Header = trucking ? "Loads" : "Jobs";
            FleetNavButton.Visibility = trucking ? Visibility.Visible : Visibility.Collapsed;
            FleetCompanyMenuItem.Visibility = trucking ? Visibility.Visible : Visibility.Collapsed;

            // These two flags drive the product, inventory and cash sales entries below.
            bool generalBusiness = BusinessProfileService.Current == "General Business";
            bool restaurant = BusinessProfileService.Current == "Restaurant / Food Service";

            // Restaurant-specific modules are intentionally invisible in every other profile.
            RestaurantMenuNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantMenuMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantInventoryControlNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantInventoryControlMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantFoodCostNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantFoodCostMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantLaborPrimeCostNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantLaborPrimeCostMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantLiabilityControlNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantLiabilityControlMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantDeliverySettlementNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantDeliverySettlementMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantCateringNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantCateringMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantReportsNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantReportsMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantCloseNavButton.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;
            RestaurantCloseMenuItem.Visibility = restaurant ? Visibility.Visible : Visibility.Collapsed;

            // Inventory and Products & Services show for General Business and Restaurant, while
            // Cash Sales shows only for General Business.
            bool productsServices = generalBusiness || restaurant;
            InventoryNavButton.Visibility = productsServices ? Visibility.Visible : Visibility.Collapsed;
            ProductsServicesNavButton.Visibility = productsServices ? Visibility.Visible : Visibility.Collapsed;
            CashSalesNavButton.Visibility = generalBusiness ? Visibility.Visible : Visibility.Collapsed;
            InventoryMenuItem.Visibility = productsServices ? Visibility.Visible : Visibility.Collapsed;
            CashSalesMenuItem.Visibility = generalBusiness ? Visibility.Visible : Visibility.Collapsed;

            // A restaurant Inventory item represents an ingredient or kitchen inventory item, not a sellable menu item.
            InventoryNavButton.Content = restaurant ? "Ingredient Inventory" : "Inventory";
            ProductsServicesNavButton.Content = restaurant ? "Ingredients / Items" : "Products & Services";
            // Profiles other than Restaurant and General Business get a "Service Items" header.
            // The Tag change on the next line routes that menu entry to the Services key and
            // ServiceItemsView.
            ProductsServicesMenuItem.Header = restaurant
                ? "Ingredients / Inventory Items"
                : (generalBusiness ? "Products & Services" : "Service Items");
            ProductsServicesMenuItem.Tag = productsServices ? "ProductsServices" : "Services";

            // Adding companies needs the company-management permission; without it the button is
            // disabled at 55% opacity, and AddCompany_Click checks again.
            AddCompanyButton.IsEnabled = PermissionService.CanManageCompanies;
            AddCompanyButton.Opacity = AddCompanyButton.IsEnabled ? 1.0 : 0.55;
        }

        /// <summary>
        /// Updates the user badge and reapplies navigation permissions; call it after the signed-in
        /// user changes.
        /// </summary>
        public void RefreshUserSecurity()
        {
            var user = SessionService.Current;
            // Example: a signed-in user gets "DisplayLabel • Role", and a null session shows "Not
            // signed in".
            UserBadgeText.Text = user == null ? "Not signed in" : $"{user.DisplayLabel} • {user.Role}";
            StyleNav();
        }

        /// <summary>
        /// Rebuilds the company caption from settings and the business profile, refreshes company
        /// metadata, starts mobile sync if enabled and restyles navigation for the profile.
        /// </summary>
        public void RefreshCompany()
        {
            string name = SettingsService.Get("Company", "");
            string type = BusinessProfileService.Current;
            string focus = BusinessProfileService.CurrentFocus;
            // Example: with a stored name and profile and no focus, the caption has two lines
            // (name, then profile); a non-empty focus adds a third line. A blank name shows only
            // "Company not set".
            CompanyText.Text = string.IsNullOrWhiteSpace(name) ? "Company not set" : name + "\n" + type + (string.IsNullOrWhiteSpace(focus) ? "" : "\n" + focus);
            // Failures in metadata refresh or sync startup are swallowed so that the caption and
            // navigation still update.
            try { IxvoLor.App.Services.CompanyManagerService.RefreshActiveMetadata(); } catch { }
            try { MobileSyncService.StartIfEnabled(); } catch { }
            StyleNav();
        }

        /// <summary>
        /// Reloads the selector with the companies this user may access and selects the active one.
        /// The company only changes through SelectionChanged, so this call on its own never
        /// switches companies.
        /// </summary>
        public void RefreshCompanySelector()
        {
            // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag makes that
            // handler ignore these changes. The finally block clears it even if loading the list
            // throws.
            _refreshingCompanySelector = true;
            try
            {
                var companies = PermissionService.AccessibleCompanies().ToList();
                CompanySelector.ItemsSource = companies;
                // If the active company is not in the accessible list, FirstOrDefault returns null
                // and the selector shows no selection.
                CompanySelector.SelectedItem = companies.FirstOrDefault(c => c.Id == CompanyManagerService.ActiveCompanyId);
            }
            finally
            {
                _refreshingCompanySelector = false;
            }
        }

        /// <summary>
        /// Reads the license status, applies the database read-only mode for it, and updates the
        /// badge text, colors and the Buy/Renew button. It runs from the idle timer as well as
        /// after navigation and company actions, so a status change takes effect during a session.
        /// </summary>
        public void RefreshLicense()
        {
            var status = LicenseService.GetStatus();
            LicenseService.ApplyDatabaseReadOnlyMode(status);
            // Example: an evaluation with 1 day left shows "EVALUATION • 1 DAY", and with 12 days
            // "EVALUATION • 12 DAYS"; other licenses show the service's StatusText.
            LicenseBadgeText.Text = status.IsEvaluation
                ? $"EVALUATION • {status.DaysRemaining} DAY{(status.DaysRemaining == 1 ? "" : "S")}"
                : status.StatusText;
            // The button shows for evaluations, for inactive licenses, and for active full
            // licenses with 30 or fewer days remaining. It reads "BUY NOW" for evaluations and
            // "RENEW" otherwise.
            bool show = status.IsEvaluation || !status.IsActive || (!status.IsEvaluation && status.DaysRemaining <= 30);
            BuyNowButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            BuyNowButton.Content = status.IsEvaluation ? "BUY NOW" : "RENEW";
            // Active licenses get a green-tinted badge, and anything inactive gets a red-tinted
            // one.
            if (status.IsActive)
            {
                LicenseBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(232, 245, 238));
                LicenseBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(11, 122, 73));
            }
            else
            {
                LicenseBadgeBorder.Background = new SolidColorBrush(Color.FromRgb(253, 234, 234));
                LicenseBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(176, 31, 36));
            }
        }

        /// <summary>
        /// Switches the active company when the user picks a different entry, then rebuilds the
        /// shell and returns to the Dashboard.
        /// </summary>
        private void CompanySelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TouchActivity();
            // Ignores the events raised while RefreshCompanySelector is filling the list, and a
            // reselection of the company that is already active.
            if (_refreshingCompanySelector) return;
            if (CompanySelector.SelectedItem is not CompanyRegistryItem selected) return;
            if (selected.Id == CompanyManagerService.ActiveCompanyId) return;
            try
            {
                // The transport restart and audit entry follow the switch so that they use the
                // newly active company. The refreshes then rebuild the caption, list, license
                // state and page for it.
                CompanyManagerService.SwitchCompany(selected.Id);
                LanDesktopTransportService.RestartForActiveCompany();
                AuditService.Log("SWITCH", "Company", selected.Name, "Company switched by " + SessionService.Current?.Username);
                RefreshCompany();
                RefreshCompanySelector();
                RefreshLicense();
                Navigate("Dashboard");
            }
            catch (Exception ex)
            {
                // On failure the message is shown and the selector is reloaded, which moves the
                // selection back to whichever company ActiveCompanyId points to.
                MessageBox.Show(ex.Message, "Switch Company", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshCompanySelector();
            }
        }

        /// <summary>
        /// Opens the wizard for an additional company after a permission check and a licensed-slot
        /// check. The shell is rebuilt only when the wizard returns true.
        /// </summary>
        private void AddCompany_Click(object sender, RoutedEventArgs e)
        {
            TouchActivity();
            if (!PermissionService.CanManageCompanies)
            {
                MessageBox.Show("Administrator access is required to add a company.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The license is refreshed before CanAddCompany runs, so the slot check sees the
            // current license state.
            RefreshLicense();
            if (!CompanyManagerService.CanAddCompany(out string message))
            {
                MessageBox.Show(message + "\n\nContact IxvoLor support regarding additional licensed company slots.", "Additional Company License", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var wizard = new NewCompanySetupWindow(createSeparateCompany: true) { Owner = this };
            bool? created = wizard.ShowDialog();
            // A null or false dialog result means the wizard was cancelled, so nothing is
            // refreshed.
            if (created == true)
            {
                RefreshCompany();
                RefreshCompanySelector();
                RefreshLicense();
                Navigate("Dashboard");
            }
        }

        /// <summary>
        /// Menu counterpart of Nav_Click. The menu item's Tag is the module key, so the same
        /// permission, license and error handling applies to both navigation routes.
        /// </summary>
        private void MenuNavigate_Click(object sender, RoutedEventArgs e)
        {
            TouchActivity();
            if (sender is not MenuItem item) return;
            string key = item.Tag?.ToString() ?? "Dashboard";
            // Permission is checked before the license. Denials are recorded with the active
            // company before the message is shown.
            if (!PermissionService.CanNavigate(key))
            {
                UserSecurityService.RecordPermissionDenied("Navigation." + key, CompanyManagerService.ActiveCompanyId, "open " + key);
                MessageBox.Show("Your IxvoLor permissions do not have access to this area.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The license is refreshed just before LicenseService.CanNavigate so that check and
            // the badge use current status.
            RefreshLicense();
            if (!LicenseService.CanNavigate(key))
            {
                MessageBox.Show(LicenseService.ReadOnlyMessage, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If building the view throws, the error is audited and reported and the current page
            // stays, so one failing module does not close the application.
            try
            {
                Navigate(key);
            }
            catch (Exception ex)
            {
                try { AuditService.Log("ERROR", "Navigation", key, ex.ToString()); } catch { }
                MessageBox.Show("IxvoLor could not open this module.\n\n" + ex.Message + "\n\nThe application will remain open.", "IxvoLor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens license activation for administrators only and refreshes the badge afterwards. A
        /// non-administrator's attempt is recorded as a permission denial.
        /// </summary>
        private void LicenseWindow_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissionService.IsAdministrator)
            {
                UserSecurityService.RecordPermissionDenied("Security.Licensing", CompanyManagerService.ActiveCompanyId, "manage licensing");
                MessageBox.Show("Administrator access is required to manage licensing.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            TouchActivity();
            var window = new LicenseActivationWindow(this) { Owner = this };
            window.ShowDialog();
            RefreshLicense();
        }

        /// <summary>
        /// Clicking the badge opens the same flow as the License menu command.
        /// </summary>
        private void LicenseBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LicenseWindow_Click(sender, e);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("IxvoLor v" + AppVersion.Current + "\nWow, this is easy.\n\nKeep your business moving.\n\nIndustry workflow first, accounting underneath it.", "About IxvoLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Opens the month-end close window for the prior month when the user may view periods and
        /// the service says a prompt is due. Both checks return silently, so no message is shown
        /// when the reminder is skipped.
        /// </summary>
        public void ShowMonthlyCloseReminderIfDue()
        {
            if (!PermissionService.HasPermission(PermissionService.Code("Periods", "View"), null)) return;
            if (!MonthlyCloseService.ShouldPrompt(DateTime.Today)) return;
            var window = new MonthlyCloseWindow(MonthlyCloseService.PriorMonthEnd(DateTime.Today)) { Owner = this };
            window.ShowDialog();
        }

        /// <summary>
        /// Opens the month-end posting window after two gates: the license must allow writes, and
        /// the user must be authorised to post periods. Either failure shows its message and stops.
        /// </summary>
        private void MonthEndTasks_Click(object sender, RoutedEventArgs e)
        {
            TouchActivity();
            try
            {
                // EnsureWriteAllowed reports a blocked write by throwing, so the exception message
                // is what the user sees.
                LicenseService.EnsureWriteAllowed("opening Month-End posting tasks");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!PermissionService.TryAuthorize(PermissionService.Code("Periods", "Post"), "run month-end posting tasks", out string message, null))
            {
                MessageBox.Show(message, "Month-End Tasks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The window is opened for the prior month end relative to today, the same date the
            // reminder uses.
            var window = new MonthlyCloseWindow(MonthlyCloseService.PriorMonthEnd(DateTime.Today)) { Owner = this };
            window.ShowDialog();
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Handles nav panel buttons with the same permission, license and error sequence as
        /// MenuNavigate_Click, reading the module key from the button's Tag.
        /// </summary>
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            TouchActivity();
            if (sender is not Button b) return;
            string key = b.Tag?.ToString() ?? "Dashboard";
            if (!PermissionService.CanNavigate(key))
            {
                UserSecurityService.RecordPermissionDenied("Navigation." + key, CompanyManagerService.ActiveCompanyId, "open " + key);
                MessageBox.Show("Your IxvoLor permissions do not have access to this area.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RefreshLicense();
            if (!LicenseService.CanNavigate(key))
            {
                MessageBox.Show(LicenseService.ReadOnlyMessage, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                Navigate(key);
            }
            catch (Exception ex)
            {
                try { AuditService.Log("ERROR", "Navigation", key, ex.ToString()); } catch { }
                MessageBox.Show("IxvoLor could not open this module.\n\n" + ex.Message + "\n\nThe application will remain open.", "IxvoLor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// After confirmation, logging out reuses LockSession, so the user goes through the same
        /// sign-out and sign-in cycle as an idle lock.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Log out of IxvoLor?", "IxvoLor", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            LockSession("Signed out.");
        }

        /// <summary>
        /// Signs the employer out, hides the shell, runs the employee self-onboarding window, then
        /// requires a new login. After a successful login it reopens on the Employee Center.
        /// </summary>
        public void LaunchEmployeeOnboardingKiosk()
        {
            // Shares the _locking flag with LockSession, so neither can start while the other is
            // running. The timer is stopped so no idle lock fires during the kiosk or login.
            if (_locking) return;
            _locking = true;
            _idleTimer.Stop();
            try
            {
                try { AuditService.Log("KIOSK LOCK", "Security", SessionService.Current?.Username ?? "", "Employee onboarding kiosk launched; employer session signed out"); } catch { }
                // The employer session is ended before the kiosk opens, so the kiosk runs without
                // a signed-in session.
                SessionService.SignOut();
                Hide();

                var kiosk = new EmployeeSelfOnboardingWindow();
                kiosk.ShowDialog();

                // The login window has its own title telling the employer why the sign-in is being
                // asked for.
                var login = new LoginWindow { Title = "IxvoLor — Sign in after employee kiosk" };
                bool? result = login.ShowDialog();
                // Cancelling or closing the login shuts down the application. The return still
                // runs the finally block, which clears _locking.
                if (result != true)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // RefreshUserSecurity runs first so that navigation and permissions reflect the
                // newly signed-in user before the other refreshes and the Navigate call.
                RefreshUserSecurity();
                RefreshCompany();
                RefreshCompanySelector();
                RefreshLicense();
                Navigate("Employees");
                // The activity time is reset before the timer restarts, so the new session is not
                // locked on the next tick because of the time spent in the kiosk.
                TouchActivity();
                Show();
                Activate();
                _idleTimer.Start();
            }
            finally
            {
                _locking = false;
            }
        }


        /// <summary>
        /// Ends the current session and blocks the shell behind a login dialog. It is used by idle
        /// auto-lock and by logout, and the message is both audited and shown in the login title.
        /// </summary>
        private void LockSession(string message)
        {
            // Re-entry guard: a lock already in progress makes any further lock or kiosk request
            // return.
            if (_locking) return;
            _locking = true;
            // The timer is stopped before any dialog opens so that no tick can refresh the license
            // or try to lock again while the login is showing.
            _idleTimer.Stop();
            try
            {
                try { AuditService.Log("LOCK", "Security", SessionService.Current?.Username ?? "", message); } catch { }
                SessionService.SignOut();
                // The shell is hidden while the login dialog is up. The login window has no Owner,
                // so it stands on its own.
                Hide();
                var login = new LoginWindow();
                // Example: an idle lock after 5 minutes gives the title "IxvoLor — IxvoLor locked
                // after 5 minutes of inactivity."; an empty message leaves the login window's own
                // title.
                if (!string.IsNullOrWhiteSpace(message)) login.Title = "IxvoLor — " + message;
                bool? result = login.ShowDialog();
                // Anything other than a successful login ends the application, and the finally
                // block still clears _locking.
                if (result != true)
                {
                    Application.Current.Shutdown();
                    return;
                }
                // Rebuilds everything that depends on the user, company and license, in the same
                // order as the constructor, then returns to the Dashboard.
                RefreshUserSecurity();
                RefreshCompany();
                RefreshCompanySelector();
                RefreshLicense();
                Navigate("Dashboard");
                // The activity time is reset before the timer restarts; otherwise the idle time
                // from before the lock would trigger another lock on the next tick.
                TouchActivity();
                Show();
                Activate();
                _idleTimer.Start();
            }
            finally
            {
                _locking = false;
            }
        }

        /// <summary>
        /// Button and Enter key both open the same search dialog with the box's current text.
        /// </summary>
        private void GlobalSearch_Click(object sender, RoutedEventArgs e)
        {
            OpenGlobalSearch();
        }

        /// <summary>
        /// Only Enter triggers a search; marking it handled keeps the key from being processed
        /// further.
        /// </summary>
        private void GlobalSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            OpenGlobalSearch();
            e.Handled = true;
        }

        /// <summary>
        /// The search dialog is modal. Afterwards focus returns to the box with its text selected,
        /// so the next typing replaces the previous query.
        /// </summary>
        private void OpenGlobalSearch()
        {
            var search = new GlobalSearchWindow(GlobalSearchBox.Text) { Owner = this };
            search.ShowDialog();
            GlobalSearchBox.Focus();
            GlobalSearchBox.SelectAll();
        }

        /// <summary>
        /// Lets a hosted view open another module with the same permission and license gates as the
        /// nav buttons. Unlike those handlers, it has no RefreshLicense call, no error catch around
        /// Navigate and no activity reset before navigating.
        /// </summary>
        public void NavigateFromChild(string key)
        {
            if (!PermissionService.CanNavigate(key))
            {
                UserSecurityService.RecordPermissionDenied("Navigation." + key, CompanyManagerService.ActiveCompanyId, "open " + key);
                MessageBox.Show("Your IxvoLor permissions do not have access to this area.", "IxvoLor Security", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!LicenseService.CanNavigate(key))
            {
                MessageBox.Show(LicenseService.ReadOnlyMessage, "IxvoLor License", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Navigate(key);
            TouchActivity();
        }

        /// <summary>
        /// Highlights the matching nav button, builds a new view for the key and shows it under the
        /// matching title. Each call creates a fresh instance, so nothing on the previous page is
        /// kept when navigating away and back.
        /// </summary>
        private void Navigate(string key)
        {
            // Final permission gate: a key the user may not open falls back to the Dashboard, so
            // callers that skip their own check cannot show a restricted module.
            if (!PermissionService.CanNavigate(key)) key = "Dashboard";
            // Buttons are matched by Tag text. A key with no matching button leaves all of them
            // unhighlighted.
            foreach (var b in NavPanel.Children.OfType<Button>())
                b.Background = (b.Tag?.ToString() == key) ? _selected : _normal;

            (string Title, UserControl Content) = key switch
            {
                "Dashboard" => ("Home", new DashboardView()),
                "Estimator" => ("Estimator", new EstimatorView()),
                "Scheduler" => ("Scheduler", new SchedulerView()),
                "Jobs" => BusinessProfileService.Current == "Trucking / Transport" ? ("Loads", (UserControl)new TruckingLoadsView()) : ("Jobs", (UserControl)new JobsView()),
                "Fleet" => ("Fleet / Equipment", new TruckingFleetView()),
                "Employees" => ("Employee Center", new EmployeeCenterView()),
                "CustomerCenter" => ("Customer Center", new ContactCenterView(false)),
                "VendorCenter" => ("Vendor Center", new ContactCenterView(true)),
                "Contacts" => ("Customer & Vendor Directory", new ContactsView()),
                "Services" => ("Service Items", new ServiceItemsView()),
                "ProductsServices" => (BusinessProfileService.Current == "Restaurant / Food Service" ? "Ingredients / Inventory Items" : "Products & Services", new ProductsServicesView()),
                "Inventory" => (BusinessProfileService.Current == "Restaurant / Food Service" ? "Ingredient Inventory" : "Inventory", new InventoryView()),
                "CashSales" => ("Cash Sales", new CashSalesView()),
                "RestaurantMenu" => ("Restaurant Menu & Recipes", new RestaurantMenuView()),
                "RestaurantInventoryControl" => ("Restaurant Waste & Physical Inventory", new RestaurantInventoryControlView()),
                "RestaurantFoodCost" => ("Restaurant Food Cost / Actual vs. Theoretical", new RestaurantFoodCostView()),
                "RestaurantLaborPrimeCost" => ("Restaurant Labor & Prime Cost", new RestaurantLaborPrimeCostView()),
                "RestaurantLiabilityControl" => ("Gift Cards / Tips / Service Charges", new RestaurantLiabilityControlView()),
                "RestaurantDeliverySettlement" => ("Delivery App Settlement / Reconciliation", new RestaurantDeliverySettlementView()),
                "RestaurantCatering" => ("Restaurant Catering", new RestaurantCateringView()),
                "RestaurantReports" => ("Restaurant Reports", new RestaurantReportsView()),
                "RestaurantClose" => ("Restaurant Daily Sales & Close", new RestaurantDailyCloseView()),
                "COA" => ("Chart of Accounts", new ChartOfAccountsView()),
                "Settings" => ("Settings", new SettingsView(this)),
                "Banking" => ("Banking / Registers", new BankingView()),
                "Sales" => ("Sales / A/R", new SalesView()),
                "Purchases" => ("Purchases / A/P", new PurchasesView()),
                "Assets" => ("Assets / Debt", new AssetsView()),
                "Journal" => ("General Journal", new GeneralJournalView()),
                "Budget" => ("Budget", new BudgetView()),
                "Profitability" => ("Profitability", new ProfitabilityView()),
                "Reports" => ("Reports", new ReportsView()),
                "Controls" => ("Accounting Controls", new AccountingControlsView()),
                _ => ("Dashboard", (UserControl)new DashboardView())
            };
            // The UserControl casts in the switch give its arms a common tuple type. Unknown keys
            // fall to the last arm, whose title is "Dashboard", while the Dashboard key itself
            // shows "Home".
            PageTitle.Text = Title;
            MainContent.Content = Content;
        }
    }
}
