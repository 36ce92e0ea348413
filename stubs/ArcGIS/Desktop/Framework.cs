// Stand-in for the ArcGIS Pro host (ArcGIS.Desktop.Framework), which can't be had here: the
// application object, its states and the add-in's plug-ins, created from the Config.daml that
// ships beside the add-in assembly as the host creates them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    public enum ApplicationTheme
    {
        Light,
        Dark,
        HighContrast
    }

    /// <summary>The host's set of active states (conditions in Config.daml wait on them).</summary>
    public class StateCollection
    {
        private readonly HashSet<string> _active = new HashSet<string>();

        public void Activate(string stateID) => _active.Add(stateID);

        public void Deactivate(string stateID) => _active.Remove(stateID);

        public bool Contains(string stateID) => _active.Contains(stateID);
    }

    /// <summary>What the host hands out for a declared id: the plug-in and its caption.</summary>
    public interface IPlugInWrapper
    {
        string ID { get; }
        string Caption { get; set; }
    }

    /// <summary>
    /// The wrapper of a button, check box or tool: executing it clicks the button or the check box.
    /// </summary>
    internal class PlugInWrapper : IPlugInWrapper, ICommand, INotifyPropertyChanged
    {
        private string _caption;

        public PlugInWrapper(string id, string caption, object plugIn)
        {
            ID = id;
            _caption = caption;
            PlugIn = plugIn;
        }

        public string ID { get; }
        public object PlugIn { get; }
        public bool Enabled => (PlugIn as PlugIn)?.Enabled ?? true;

        public string Caption
        {
            get => _caption;
            set
            {
                _caption = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => Enabled;

        public void Execute(object parameter)
        {
            switch (PlugIn)
            {
                case Button button:
                    button.Click();
                    break;
                case CheckBox checkBox:
                    checkBox.IsChecked = !(checkBox.IsChecked ?? false);
                    checkBox.Click();
                    break;
            }
        }
    }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public ImageSource ImageSource { get; set; }
    }

    /// <summary>The host's pane collection; map panes are not drawn here.</summary>
    public class PaneCollection
    {
    }

    public static class FrameworkApplication
    {
        private static readonly Dictionary<string, object> _plugIns = new Dictionary<string, object>();
        private static readonly Dictionary<string, PlugInWrapper> _wrappers = new Dictionary<string, PlugInWrapper>();
        private static readonly List<CustomizationFilter> _filters = new List<CustomizationFilter>();
        private static XDocument _daml;

        /// <summary>The host application.</summary>
        public static System.Windows.Application Current => System.Windows.Application.Current;

        public static StateCollection State { get; } = new StateCollection();
        public static ApplicationTheme ApplicationTheme { get; set; } = ApplicationTheme.Light;
        public static DockPaneManager DockPaneManager { get; } = new DockPaneManager();
        public static PaneCollection Panes { get; } = new PaneCollection();

        /// <summary>Nothing is shown here.</summary>
        public static void AddNotification(Notification notification)
        {
        }

        public static void RegisterCustomizationFilter(CustomizationFilter filter) => _filters.Add(filter);

        public static void UnregisterCustomizationFilter(CustomizationFilter filter) => _filters.Remove(filter);

        /// <summary>Asks the registered filters, as the host does before it runs a command.</summary>
        public static bool CanExecuteCommand(string cmdID, string moduleID = null) => _filters.All(f => f.OnCanExecuteCommand(cmdID, moduleID));

        /// <summary>
        /// The module declared under that id in the add-in's Config.daml, created (and initialized)
        /// once.
        /// </summary>
        public static Contracts.Module FindModule(string id) => Create(id) as Contracts.Module;

        /// <summary>The wrapper of a declared control, created once; null for an unknown id.</summary>
        public static IPlugInWrapper GetPlugInWrapper(string id, bool create = false)
        {
            if (_wrappers.TryGetValue(id, out PlugInWrapper wrapper))
                return wrapper;
            XElement element = FindElement(id);
            if (element == null && !id.StartsWith("esri_", StringComparison.Ordinal))
                return null;
            wrapper = new PlugInWrapper(id, (string)element?.Attribute("caption") ?? id, element == null ? null : Create(id));
            _wrappers[id] = wrapper;
            return wrapper;
        }

        /// <summary>
        /// The plug-in that Config.daml declares under that id: its className is created from the
        /// add-in assembly the first time it is asked for, as the host does.
        /// </summary>
        internal static object Create(string id)
        {
            if (_plugIns.TryGetValue(id, out object plugIn))
                return plugIn;
            XElement element = FindElement(id);
            if (element == null)
                return null;
            plugIn = CreateClass((string)element.Attribute("className"));
            _plugIns[id] = plugIn;
            if (plugIn is PlugIn control)
            {
                control.ID = id;
                control.Caption = (string)element.Attribute("caption");
            }
            if (plugIn is Contracts.Module module)
                module.Initialize();
            return plugIn;
        }

        /// <summary>Creates the class named in Config.daml, relative to its default namespace.</summary>
        internal static object CreateClass(string className)
        {
            XElement root = Daml.Root;
            string assemblyName = (string)root.Attribute("defaultAssembly");
            string typeName = className.Contains('.') ? className : root.Attribute("defaultNamespace")?.Value + "." + className;
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, assemblyName));
            Type type = assembly.GetType(typeName, true);
            return Activator.CreateInstance(type, true);
        }

        internal static XElement FindElement(string id)
        {
            return Daml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id && e.Attribute("className") != null);
        }

        private static XDocument Daml
        {
            get
            {
                if (_daml == null)
                {
                    XDocument document = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml"));
                    foreach (XElement element in document.Descendants())
                        element.Name = element.Name.LocalName;
                    _daml = document;
                }
                return _daml;
            }
        }
    }

    public class DockPaneManager
    {
        /// <summary>The dock pane declared under that id, created once; null for an unknown id.</summary>
        public DockPane Find(string id) => FrameworkApplication.Create(id) as DockPane;
    }

    public static class FrameworkExtender
    {
        /// <summary>Opens a pane for the map: here the map becomes the active map view's.</summary>
        public static System.Threading.Tasks.Task<Mapping.MapView> CreateMapPaneAsync(this PaneCollection panes, Mapping.Map map)
        {
            Mapping.MapView.Active = new Mapping.MapView(map);
            return System.Threading.Tasks.Task.FromResult(Mapping.MapView.Active);
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null, bool useCommandManager = true, bool checkCanExecute = true)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected virtual bool SetProperty<T>(ref T field, T value, Expression<Func<T>> expression)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(((MemberExpression)expression.Body).Member.Name);
            return true;
        }

        protected virtual bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(name);
            return true;
        }
    }

    public abstract class Module : PropertyChangedBase
    {
        protected internal virtual bool Initialize() => true;

        protected internal virtual void Uninitialize()
        {
        }
    }

    /// <summary>A control declared in Config.daml.</summary>
    public abstract class PlugIn : PropertyChangedBase
    {
        private bool _enabled = true;
        private string _caption;

        public string ID { get; internal set; }

        public string Caption
        {
            get => _caption;
            set => SetProperty(ref _caption, value);
        }

        public bool Enabled
        {
            get => _enabled;
            set => SetProperty(ref _enabled, value);
        }
    }

    public abstract class Button : PlugIn
    {
        protected virtual void OnClick()
        {
        }

        /// <summary>What the host does when the button is pressed.</summary>
        public void Click() => OnClick();
    }

    public abstract class CheckBox : PlugIn
    {
        private bool? _isChecked;

        public bool? IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }

        protected virtual void OnClick()
        {
        }

        /// <summary>What the host does when the box is clicked, after toggling IsChecked.</summary>
        public void Click() => OnClick();
    }

    public class ComboBoxItem
    {
        public ComboBoxItem(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public override string ToString() => Text;
    }

    public abstract class ComboBox : PlugIn
    {
        private object _selectedItem;

        public List<object> ItemCollection { get; } = new List<object>();

        /// <summary>Setting it from code selects the item without calling OnSelectionChange.</summary>
        public object SelectedItem
        {
            get => _selectedItem;
            set => SetProperty(ref _selectedItem, value);
        }

        public void Add(ComboBoxItem item) => ItemCollection.Add(item);

        public void Clear() => ItemCollection.Clear();

        protected virtual void OnSelectionChange(ComboBoxItem item)
        {
        }

        /// <summary>What the host does when the user picks an item.</summary>
        public void Select(ComboBoxItem item)
        {
            SelectedItem = item;
            OnSelectionChange(item);
        }
    }

    public abstract class EditBox : PlugIn
    {
        private string _text;

        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        protected virtual void OnEnter()
        {
        }

        /// <summary>What the host does when the user presses Enter in the box.</summary>
        public void Enter() => OnEnter();
    }

    /// <summary>A custom control: the view model of a view that Config.daml pairs with it.</summary>
    public abstract class CustomControl : PlugIn
    {
    }

    public abstract class DockPane : PlugIn
    {
        private bool _isVisible;

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public void Hide() => IsVisible = false;
    }

    public abstract class CustomizationFilter
    {
        protected internal virtual bool OnCanExecuteCommand(string cmdID, string moduleID) => true;

        protected internal virtual bool OnExecuteCommand(string ID) => true;
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    using System.Windows;

    /// <summary>The host's message box: a WPF message box.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return System.Windows.MessageBox.Show(messageText, caption, button, icon, defaultResult);
        }
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    /// <summary>The host's window: a plain WPF window.</summary>
    public class ProWindow : System.Windows.Window
    {
    }
}
