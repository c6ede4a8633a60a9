/*
 * Builds a page that lists the backend's stacks as bordered rows. Each row has Switch, Summarize,
 * Cluster, Clear and Delete actions, and an expandable panel that fetches saved summaries and
 * clusters into tabs. LoadAsync rebuilds every row from scratch, so per-stack state that must
 * survive a rebuild (expanded names, chosen tab, last status message) is kept in dictionaries
 * keyed by stack name. _activityViews and _operationButtons only point at the controls of the
 * current rebuild. One _busy flag allows a single operation at a time: each action disables the
 * buttons, runs, and re-enables them in finally. _pageCts is recreated on Loaded and cancelled on
 * Unloaded, so in-flight requests stop and late results are dropped.
 */
using ZenbeRa.Windows.Services;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using System.Text.Json;

namespace ZenbeRa.Windows.Pages;
public sealed class StacksPage:Page
{
 /// <summary>
 /// _select is awaited with the trimmed stack name; SelectAsync shows any exception it throws in
 /// _error.
 /// </summary>
 readonly StackPanel _root,_rows;readonly TextBox _name;readonly TextBlock _error;readonly Func<string,Task> _select;
 /// <summary>
 /// _expanded holds the stacks whose details panel is open, and _savedTabs maps a stack to its
 /// Pivot index (0 Summary, 1 Clusters); both outlive row rebuilds.
 /// </summary>
 readonly HashSet<string> _expanded;readonly Dictionary<string,int> _savedTabs;
 /// <summary>
 /// _actionStatuses keeps each stack's last status text so a rebuilt row shows it again, while
 /// _activityViews is cleared and refilled by LoadAsync so UpdateActionStatus reaches the live
 /// controls.
 /// </summary>
 readonly Dictionary<string,string> _actionStatuses;readonly Dictionary<string,(ProgressRing ring,TextBlock text,StackPanel panel)> _activityViews;
 /// <summary>
 /// userEnabled says whether a button may ever be enabled; SetActionsEnabled(true) leaves buttons
 /// stored with false disabled.
 /// </summary>
 readonly List<(Button button,bool userEnabled)> _operationButtons;
 string? _runningStack;StackPanel? _createControls;
 /// <summary>
 /// _dialogOpen blocks a second ContentDialog, and _pageLoaded lets awaited continuations give up
 /// after the page unloads.
 /// </summary>
 bool _busy,_dialogOpen,_pageLoaded;
 /// <summary>
 /// Bumped by each LoadAsync; a load that a newer one overtook stops adding rows.
 /// </summary>
 int _loadVersion;
 CancellationTokenSource? _pageCts;

 public StacksPage(Func<string,Task> select)
 {
  _select=select;
  _root=new(){Spacing=14,Padding=new(24)};_rows=new(){Spacing=10};_name=new(){PlaceholderText="New stack name",MaxLength=128,MinWidth=240};_error=new(){TextWrapping=TextWrapping.Wrap};
  _expanded=[];_savedTabs=[];_actionStatuses=[];_activityViews=[];_operationButtons=[];
  _root.Children.Add(new TextBlock{Text="Stacks",FontSize=26,FontWeight=Microsoft.UI.Text.FontWeights.SemiBold});
  _root.Children.Add(new TextBlock{Text="Choose the stack for Spaces, Blocks, Knowledge, Flows and automation.",TextWrapping=TextWrapping.Wrap});
  var create=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};_createControls=create;
  create.Children.Add(_name);
  create.Children.Add(Button("Create & switch",()=>SelectAsync(_name.Text)));
  create.Children.Add(Button("Refresh",LoadAsync));
  _root.Children.Add(create);_root.Children.Add(_error);_root.Children.Add(_rows);
  Content=new ScrollViewer{Content=_root};
  // The previous source was cancelled on Unloaded and is disposed here before a fresh one is made
  // for this visit.
  // Controls that an operation's finally left disabled because the page had unloaded are enabled
  // again, unless that operation is still running.
  Loaded+=async(_,_)=>{_pageLoaded=true;SetActionsEnabled(!_busy);_pageCts?.Dispose();_pageCts=new();await LoadAsync();};
  // Cancelling stops requests given this token (saved results, delete, tools); the stacks list
  // request in LoadAsync takes no token.
  Unloaded+=(_,_)=>{_pageLoaded=false;_pageCts?.Cancel();};
 }
 static Button Button(string label,Func<Task> action)
 {var b=new Button{Content=label};b.Click+=async(_,_)=>await action();return b;}
 async Task LoadAsync()
 {
  // Without a backend the current rows are left as they are.
  if(App.Backend.Client is not {} client){_error.Text="Start the backend to manage Stacks.";return;}
  var version=++_loadVersion;
  try
  {
   var response=await client.GetAsync("stacks");
   if(version!=_loadVersion)return;
   // Clearing only after the fetch succeeds means a failed refresh keeps the old rows and just
   // shows the error.
   _rows.Children.Clear();_activityViews.Clear();_operationButtons.Clear();_error.Text="";
   // A missing or non-array "stacks" value gives no rows, and entries that are not objects are
   // skipped.
   foreach(var g in (response["stacks"] as System.Text.Json.Nodes.JsonArray??[]).OfType<System.Text.Json.Nodes.JsonObject>())
   {
    var name=g["name"]?.ToString()??"";
    var row=new Grid{Padding=new(12),ColumnSpacing=12};
    row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
    // Expansion is restored from _expanded, so an open row stays open across reloads.
    var details=new StackPanel{Spacing=10,Visibility=_expanded.Contains(name)?Visibility.Visible:Visibility.Collapsed};
    var nameButton=new Button{Content=name+(_expanded.Contains(name)?" ▾":" ▸"),Background=new SolidColorBrush(Microsoft.UI.Colors.Transparent),BorderThickness=new(0),Padding=new(0)};
    // Remove returns true only when the row was open, so one click toggles; each expansion fetches
    // the saved results again.
    nameButton.Click+=async(_,_)=>
    {
     if(_expanded.Remove(name)){details.Visibility=Visibility.Collapsed;nameButton.Content=name+" ▸";}
     else{_expanded.Add(name);details.Visibility=Visibility.Visible;nameButton.Content=name+" ▾";await LoadSavedResultsAsync(name,details);}
    };
    row.Children.Add(nameButton);
    // The default group's Switch is stored with userEnabled false, so it is never enabled.
    var open=Button("Switch",()=>SelectAsync(name));open.IsEnabled=!_busy&&name!=WorkspaceTools.DefaultGroup;_operationButtons.Add((open,name!=WorkspaceTools.DefaultGroup));
    Grid.SetColumn(open,1);row.Children.Add(open);
    var panel=new StackPanel{Spacing=10,Padding=new(10)};panel.Children.Add(row);
    var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
    actions.Children.Add(Button("Summarize Thread",()=>RunToolAsync("summarize_thread",new {group_id=name},"Thread summary · "+name,name)));
    actions.Children.Add(Button("Build Clusters",()=>RunToolAsync("build_clusters",new {group_id=name},"Clusters · "+name,name)));
    actions.Children.Add(Button("Clear Stack…",()=>ClearStackAsync(name)));
    actions.Children.Add(Button("Delete Stack…",()=>DeleteStackAsync(name)));
    // Buttons made during a reload that runs mid-operation start disabled, and the operation's
    // finally enables them.
    foreach(var button in actions.Children.OfType<Button>()){button.IsEnabled=!_busy;_operationButtons.Add((button,true));}
    var activity=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,Visibility=_actionStatuses.ContainsKey(name)?Visibility.Visible:Visibility.Collapsed};
    // The ring spins only on the row whose operation is currently running.
    var ring=new ProgressRing{Width=16,Height=16,IsActive=_runningStack==name,Visibility=_runningStack==name?Visibility.Visible:Visibility.Collapsed};
    var status=new TextBlock{Text=_actionStatuses.GetValueOrDefault(name,""),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};
    activity.Children.Add(ring);activity.Children.Add(status);
    // A duplicate name overwrites the earlier entry, so status updates reach the last such row.
    _activityViews[name]=(ring,status,activity);
    panel.Children.Add(actions);panel.Children.Add(activity);
    panel.Children.Add(details);
    _rows.Children.Add(new Border{BorderThickness=new(1),BorderBrush=new SolidColorBrush(Microsoft.UI.Colors.LightGray),CornerRadius=new(8),Child=panel});
    // This is awaited inside the loop, so rows after an expanded one appear only once its saved
    // results arrive.
    if(_expanded.Contains(name))await LoadSavedResultsAsync(name,details);
    if(version!=_loadVersion)return;
   }
  }
  catch(Exception e){_error.Text=e.Message;}
 }

 async Task LoadSavedResultsAsync(string stack,StackPanel container)
 {
  container.Children.Clear();container.Children.Add(new TextBlock{Text="Loading saved results…"});
  if(App.Backend.Client is not {} client){container.Children.Clear();container.Children.Add(new TextBlock{Text="Start the backend to view saved results."});return;}
  try
  {
   var data=await client.GetAsync("stacks/data?group_id="+Uri.EscapeDataString(stack),_pageCts?.Token??CancellationToken.None);
   // If the page unloaded meanwhile, the loading text stays and no tabs are built.
   if(!_pageLoaded)return;
   var tabs=new Pivot();
   tabs.Items.Add(new PivotItem{Header="Summary",Content=SavedResultsTable((data["summaries"] as System.Text.Json.Nodes.JsonArray)??[],true)});
   tabs.Items.Add(new PivotItem{Header="Clusters",Content=SavedResultsTable((data["clusters"] as System.Text.Json.Nodes.JsonArray)??[],false)});
   // Stacks never tabbed get 0, the Summary tab.
   tabs.SelectedIndex=_savedTabs.GetValueOrDefault(stack);
   // Recording the choice lets the next reload reopen the same tab.
   tabs.SelectionChanged+=delegate{_savedTabs[stack]=tabs.SelectedIndex;};
   container.Children.Clear();container.Children.Add(tabs);
  }
  catch(OperationCanceledException){}
  catch(Exception e){container.Children.Clear();container.Children.Add(new TextBlock{Text=e.Message,TextWrapping=TextWrapping.Wrap});}
 }

 /// <summary>
 /// summary picks the field set: thread, episode_count and updated_at for summaries, or name,
 /// members and created_at for clusters.
 /// </summary>
 static UIElement SavedResultsTable(System.Text.Json.Nodes.JsonArray rows,bool summary)
 {
  if(rows.Count==0)return new TextBlock{Text=summary?"No saved summaries. Use Summarize Thread to create one.":"No saved clusters. Use Build Clusters to create them.",TextWrapping=TextWrapping.Wrap};
  var panel=new StackPanel{Spacing=8,MinWidth=720};
  panel.Children.Add(new TextBlock{Text="Select a row to read its full summary.",FontSize=12});
  panel.Children.Add(ResultGrid(summary?["Thread","Summary","Records","Updated"]:["Cluster","Summary","Members","Created"],true));
  var list=new ListView{MaxHeight=260,HorizontalContentAlignment=HorizontalAlignment.Stretch,SelectionMode=ListViewSelectionMode.Single};
  foreach(var row in rows.OfType<System.Text.Json.Nodes.JsonObject>())
  {
   var members=row["members"] as System.Text.Json.Nodes.JsonArray;
   var memberText=members is null?"":string.Join(", ",members.Select(v=>v?.ToString()??""));
   var item=new ListViewItem{Tag=row,HorizontalContentAlignment=HorizontalAlignment.Stretch};
   // For example, {"thread":"t1","dirty":true,"episode_count":3} shows "t1 · Needs update" with 3
   // records, because a JSON true prints as "true".
   item.Content=ResultGrid([row[summary?"thread":"name"]?.ToString()+(row["dirty"]?.ToString()=="true"?" · Needs update":""),row["summary"]?.ToString()??"",summary?row["episode_count"]?.ToString()??"0":memberText,row[summary?"updated_at":"created_at"]?.ToString()??""],false);
   list.Items.Add(item);
  }
  var full=new TextBlock{TextWrapping=TextWrapping.Wrap,IsTextSelectionEnabled=true};
  // Selecting a row shows its full summary below the list, and cluster rows also get their members
  // after a blank line.
  list.SelectionChanged+=delegate{if(list.SelectedItem is ListViewItem item&&item.Tag is System.Text.Json.Nodes.JsonObject row)full.Text=row["summary"]?.ToString()+(summary?"":"\n\nMembers: "+string.Join(", ",(row["members"] as System.Text.Json.Nodes.JsonArray??[]).Select(v=>v?.ToString()??"")));};
  panel.Children.Add(list);panel.Children.Add(new ScrollViewer{Content=full,MaxHeight=180});
  // Vertical scrolling is off here because the list and the full-text viewer scroll themselves,
  // while horizontal scrolling covers the 720 minimum width.
  return new ScrollViewer{Content=panel,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled};
 }

 static Grid ResultGrid(string[] values,bool header)
 {
  var grid=new Grid{ColumnSpacing=10,Padding=new(6)};
  // Header and rows share the fixed widths 150/280/140/150 so columns line up; callers always pass
  // four values.
  foreach(var width in new[]{150,280,140,150})grid.ColumnDefinitions.Add(new(){Width=new(width)});
  for(var i=0;i<values.Length;i++)
  {
   // Headers are held to one line and cells to two; the full text appears in the viewer below the
   // list.
   var text=new TextBlock{Text=values[i],TextWrapping=TextWrapping.Wrap,MaxLines=header?1:2,FontWeight=header?Microsoft.UI.Text.FontWeights.SemiBold:Microsoft.UI.Text.FontWeights.Normal};
   Grid.SetColumn(text,i);grid.Children.Add(text);
  }
  return grid;
 }

 async Task DeleteStackAsync(string stack)
 {
  // Returns silently when busy, unloaded, or without a backend.
  if(_busy||!_pageLoaded||App.Backend.Client is not {} client)return;
  var dialog=new ContentDialog{Title="Delete stack ‘"+stack+"’?",Content="Permanently deletes this stack and all its Spaces, Blocks, Memories, Flows, summaries, clusters, Scripts, Plays and Cron Jobs. Chats are kept. This cannot be undone.",PrimaryButtonText="Delete Stack",CloseButtonText="Cancel",DefaultButton=ContentDialogButton.Close};
  // _busy is set before the dialog so nothing else starts during confirmation, and an early return
  // still runs finally.
  _busy=true;SetActionsEnabled(false);
  try
  {
   // Cancel, or a dialog that could not be shown, both return None and end here.
   if(await ShowDialogSafeAsync(dialog)!=ContentDialogResult.Primary)return;
   _runningStack=stack;UpdateActionStatus(stack,"Running: Deleting stack…",true);
   var response=await client.PostAsync("stacks/delete",new {group_id=stack},_pageCts?.Token??CancellationToken.None);
   // The deleted stack's status is dropped, so a new stack of the same name starts without it.
   _actionStatuses.Remove(stack);
   if(!_pageLoaded)return;
   var active=response["active_stack"]?.ToString();
   // If the reply names an active stack other than the default group, it is switched to through
   // _select; otherwise the list is reloaded.
   if(!string.IsNullOrEmpty(active)&&active!=WorkspaceTools.DefaultGroup)await _select(active);
   else await LoadAsync();
  }
  catch(Exception e){_error.Text=e.Message;UpdateActionStatus(stack,"Failed: "+e.Message,false);}
  finally{_busy=false;_runningStack=null;if(_activityViews.TryGetValue(stack,out var current)){current.ring.IsActive=false;current.ring.Visibility=Visibility.Collapsed;}if(_pageLoaded)SetActionsEnabled(true);}
 }

 async Task ClearStackAsync(string group)
 {
  if(_busy||!_pageLoaded)return;
  var dialog=new ContentDialog{Title="Clear memory and Blocks in ‘"+group+"’?",Content="This permanently removes Memories, Flows, summaries, clusters and Blocks from this stack, and empties its Space layouts. This cannot be undone.",PrimaryButtonText="Clear Stack",CloseButtonText="Cancel",DefaultButton=ContentDialogButton.Close};
  _busy=true;
  ContentDialogResult result;
  // _busy covers only the confirmation and is released before RunToolAsync, which returns at once
  // when _busy is set.
  try{result=await ShowDialogSafeAsync(dialog);}
  finally{_busy=false;}
  if(result==ContentDialogResult.Primary)
   await RunToolAsync("clear_graph",new {group_ids=new[]{group}},"Cleared stack",group);
 }
 async Task<ContentDialogResult> ShowDialogSafeAsync(ContentDialog dialog)
 {
  // Callers treat None as cancel, so an open dialog, an unloaded page or a missing XamlRoot simply
  // aborts the action.
  if(_dialogOpen||!_pageLoaded||XamlRoot==null)return ContentDialogResult.None;
  _dialogOpen=true;
  try
  {
   dialog.XamlRoot=XamlRoot;
   return await dialog.ShowAsync();
  }
  catch(Exception e) when(e is System.Runtime.InteropServices.COMException or InvalidOperationException)
  {
   _error.Text="Close the other dialog and try again.";
   return ContentDialogResult.None;
  }
  finally{_dialogOpen=false;}
 }
 async Task RunToolAsync(string name,object arguments,string title,string?stack=null)
 {
  if(_busy||!_pageLoaded)return;
  if(App.Backend.Client is not {} client){_error.Text="Start the backend to manage Stacks.";return;}
  // Any tool other than summarize_thread and build_clusters is labelled "Clearing stack".
  var label=name=="summarize_thread"?"Summarizing thread":name=="build_clusters"?"Building clusters":"Clearing stack";
  _runningStack=stack;_busy=true;SetActionsEnabled(false);_error.Text="";
  if(stack is not null)UpdateActionStatus(stack,"Running: "+label+"…",true);
  var outer=_pageCts?.Token??CancellationToken.None;
  // The linked source fires on page unload or after 45 seconds; the catch filters below use outer
  // to tell these apart.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(outer);
  timeout.CancelAfter(TimeSpan.FromSeconds(45));
  try
  {
   var result=await WorkspaceTools.CallAsync(client,name,arguments,timeout.Token);
   if(!_pageLoaded||outer.IsCancellationRequested)return;
   // A backend "error" field becomes an exception, so it is shown as Failed like any other error.
   if(result["error"] is {} e)throw new InvalidOperationException(e.ToString());
   var text=result.ToJsonString(new JsonSerializerOptions{WriteIndented=true});
   // For example, 150,000 characters of output show the first 100,000 plus the truncation marker.
   if(text.Length>100_000)text=text[..100_000]+"\n… output truncated";
   var output=new TextBox{Text=text,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,FontFamily=new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),MinWidth=420,MinHeight=260,MaxHeight=480};
   ScrollViewer.SetVerticalScrollBarVisibility(output,ScrollBarVisibility.Auto);
   _error.Text="";
   if(stack is not null)UpdateActionStatus(stack,label+" completed.",false);
   // The ring stops before the result dialog, but _busy stays set, so buttons remain disabled
   // until finally.
   _runningStack=null;
   await ShowDialogSafeAsync(new ContentDialog{Title=title,Content=output,CloseButtonText="Close"});
   // Opening the row on the matching tab (Clusters for build_clusters, otherwise Summary) lets the
   // reload show the new data.
   if(stack is not null){_expanded.Add(stack);_savedTabs[stack]=name=="build_clusters"?1:0;}
   if(_pageLoaded&&!outer.IsCancellationRequested)await LoadAsync();
  }
  // Leaving the page ends the wait, so the stored "Running…" status is dropped.
  catch(OperationCanceledException) when(outer.IsCancellationRequested){if(stack is not null)_actionStatuses.Remove(stack);return;}
  catch(OperationCanceledException)
  {
   _error.Text="The backend did not finish '"+name+"' within 45 seconds.";
   if(stack is not null)UpdateActionStatus(stack,"Failed: "+_error.Text,false);
  }
  catch(Exception e){_error.Text=e.Message;if(stack is not null)UpdateActionStatus(stack,"Failed: "+e.Message,false);}
  finally{_runningStack=null;_busy=false;if(stack is not null&&_activityViews.TryGetValue(stack,out var current)){current.ring.IsActive=false;current.ring.Visibility=Visibility.Collapsed;}if(_pageLoaded)SetActionsEnabled(true);}
 }

 void UpdateActionStatus(string stack,string message,bool running)
 {
  // The message is stored even without a live row so the next rebuild can show it.
  _actionStatuses[stack]=message;
  if(_activityViews.TryGetValue(stack,out var view))
  {
   view.panel.Visibility=Visibility.Visible;
   view.text.Text=message;
   view.ring.Visibility=running?Visibility.Visible:Visibility.Collapsed;
   view.ring.IsActive=running;
  }
 }
 void SetActionsEnabled(bool enabled)
 {
  if(_createControls is not null)ControlState.SetEnabled(_createControls,enabled);
  // A button is enabled only when both enabled and its userEnabled flag are true.
  foreach(var (button,userEnabled) in _operationButtons)button.IsEnabled=enabled&&userEnabled;
 }

 async Task SelectAsync(string name)
 {
  if(_busy||string.IsNullOrWhiteSpace(name))return;
  // The whole page is disabled during a switch, and the list is not reloaded here.
  _busy=true;IsEnabled=false;
  try{await _select(name.Trim());}
  catch(Exception e){_error.Text=e.Message;}
  finally{_busy=false;IsEnabled=true;}
 }
}
