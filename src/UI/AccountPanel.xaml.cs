/*
 * Connects the panel to its AccountPaneViewModel only while the control is loaded and visible, and
 * detaches it on hide, unload or a data-context change.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talnozo.UI;
public partial class AccountPanel:UserControl
{
    private AccountPaneViewModel? model;
    public AccountPanel()
    {
        InitializeComponent();
        Loaded+=(_,_)=>Observe();
        IsVisibleChanged+=(_,_)=>Observe();
        Unloaded+=(_,_)=>{model?.Detach();model=null;};
        DataContextChanged+=(_,_)=>{model?.Detach();model=null;Observe();};
    }
    private async void Observe()
    {
        if(!IsLoaded)return;
        if(!IsVisible){model?.Detach();return;}
        if(DataContext is not AccountPaneViewModel next)return;
        if(model!=next){model?.Detach();model=next;}
        // In this async void handler, failures from Attach or CheckOnAccountView are swallowed
        // instead of escaping to the dispatcher.
        try{await next.Attach();await next.CheckOnAccountView();}catch{}
    }
}
