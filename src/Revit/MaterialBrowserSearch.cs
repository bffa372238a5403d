using System.Windows.Automation;
using Talnozo.ColorPicking;
using Talnozo.Core;

namespace Talnozo.Revit {
    /// <summary>
    /// Finds a material in Revit's Material Browser through UI Automation, once Revit has opened it.
    /// Runs off Revit's UI thread, which must stay free to draw the browser and answer.
    /// </summary>
    internal static class MaterialBrowserSearch {
        const byte Enter=0x0D;const uint KeyUp=0x0002;
        static readonly TimeSpan Wait=TimeSpan.FromSeconds(3);

        public static NativeMaterialResult Select(string name) {
            var process=(uint)Environment.ProcessId;
            // Each step that is done raises the answer; a browser that closes or changes under the
            // search leaves the last one.
            var done="Manual";
            try {
                var search=Poll(()=>SearchBox(process));
                if(search==null||!search.TryGetCurrentPattern(ValuePattern.Pattern,out var value))return new(done,name);
                if(!Native.BelongsTo(Native.GetForegroundWindow(),process))return new("Interrupted","other-application");
                search.SetFocus();((ValuePattern)value).SetValue(name);done="TextOnly";
                if(!Native.BelongsTo(Native.GetForegroundWindow(),process))return new("Interrupted","other-application");
                Native.KeyboardEvent(Enter,0,0,0);Native.KeyboardEvent(Enter,0,KeyUp,0);done="Searched";
                var browser=TreeWalker.ControlViewWalker.GetParent(search);
                while(browser!=null&&browser.Current.ControlType!=ControlType.Window)browser=TreeWalker.ControlViewWalker.GetParent(browser);
                var item=browser==null?null:Poll(()=>browser.FindFirst(TreeScope.Descendants,new AndCondition(
                    new PropertyCondition(AutomationElement.NameProperty,name),new PropertyCondition(AutomationElement.IsSelectionItemPatternAvailableProperty,true))));
                if(item!=null) { ((SelectionItemPattern)item.GetCurrentPattern(SelectionItemPattern.Pattern)).Select();done="Selected"; }
            }
            catch(Exception e) when(e is ElementNotAvailableException or InvalidOperationException) { }
            return new(done,name);
        }

        /// <summary>The first edit box of a Material Browser window of this process, top-level or owned by one.</summary>
        static AutomationElement? SearchBox(uint process) {
            var mine=new PropertyCondition(AutomationElement.ProcessIdProperty,(int)process);
            foreach(AutomationElement top in AutomationElement.RootElement.FindAll(TreeScope.Children,mine))
                foreach(AutomationElement window in top.FindAll(TreeScope.Element|TreeScope.Children,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Window)))
                    if(window.Current.Name.StartsWith("Material Browser",StringComparison.OrdinalIgnoreCase))
                        return window.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Edit));
            return null;
        }

        static AutomationElement? Poll(Func<AutomationElement?> find) {
            var until=DateTime.UtcNow+Wait;
            while(true) {
                try { if(find() is { } found)return found; } catch(ElementNotAvailableException) { }
                if(DateTime.UtcNow>=until)return null;
                Thread.Sleep(100);
            }
        }
    }
}
