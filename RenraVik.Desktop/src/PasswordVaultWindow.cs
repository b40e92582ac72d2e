/*
 * Builds two WPF windows in code over PasswordVault. The first is a browser that loads every vault
 * entry once, newest first, and filters it by a case-insensitive substring search. It shows the
 * selected entry's details and lets the user reveal or copy its passwords. The second is a dialog
 * that writes or restores a passphrase-protected backup file. The browser keeps the loaded entries
 * in a local array that its event handlers capture, and reloads that array after the backup dialog
 * closes so restored records appear. Each action constructs its own PasswordVault(null) instead of
 * sharing one.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

sealed class PasswordVaultWindow:Window
{
    public PasswordVaultWindow(Window owner)
    {
        Owner=owner;Title="Delivery password vault";Width=850;Height=670;
        Background=Brushes.White;
        var root=new DockPanel{Margin=new Thickness(22),Background=Brushes.White};
        Content=root;
        var top=new StackPanel();
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
        top.Children.Add(new TextBlock{Text="Delivery password vault",FontSize=24,FontWeight=FontWeights.SemiBold});
        top.Children.Add(new TextBlock{Text="Encrypted for this Windows account on this computer. Saved by exact delivered file revision, recipient and purpose. Back up the Windows profile and vault together; copying this file alone does not make the passwords recoverable on another account.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)});
        var query=new TextBox{ToolTip="Search filename, recipient or purpose"};top.Children.Add(query);
        var bottom=new StackPanel();
        DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
        var details=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};bottom.Children.Add(details);
        var actions=new WrapPanel();bottom.Children.Add(actions);
        var list=new ListBox{DisplayMemberPath="Path",HorizontalContentAlignment=HorizontalAlignment.Stretch};root.Children.Add(list);
        var shown=new TextBox{IsReadOnly=true,Visibility=Visibility.Collapsed};bottom.Children.Add(shown);
        // Starting empty means a failed Read leaves the list blank while the details area shows
        // the error.
        VaultEntry[] entries=[];
        try{entries=new PasswordVault(null).Read().OrderByDescending(e=>e.CreatedUtc).ToArray();}
        catch(Exception ex){details.Text="Vault could not be opened: "+ex.Message;}
        // Matches the query against path, recipient and purpose joined by spaces, so an empty
        // query lists everything, and "final proof" finds an entry whose Purpose is "Final proof".
        void Refresh()=>list.ItemsSource=entries.Where(e=>(e.Path+" "+e.Recipient+" "+e.Purpose).Contains(query.Text,StringComparison.OrdinalIgnoreCase)).ToArray();
        query.TextChanged+=(_,_)=>Refresh();Refresh();
        // Any revealed passwords are cleared and hidden on every selection change, so they never
        // stay on screen beside a different entry.
        list.SelectionChanged+=(_,_)=>
        { shown.Clear();shown.Visibility=Visibility.Collapsed;
          // An empty UserPassword marks a record with no opening password; only the owner password
          // guards its restrictions.
          if(list.SelectedItem is VaultEntry e)details.Text=$"Recipient: {e.Recipient}\nPurpose: {e.Purpose}\nSaved: {e.CreatedUtc.ToLocalTime():g}\nDelivered SHA-256: {e.Sha256}\n{(e.UserPassword.Length==0?"No opening password; operation restrictions only.":"Opening password recorded.")}";
        };
        // Every action button does nothing while no entry is selected.
        void Button(string label,Action<VaultEntry>action)
        {
            var b=new Button{Content=label};
            b.Click+=(_, __)=>{if(list.SelectedItem is VaultEntry entry)action(entry);};
            actions.Children.Add(b);
        }
        Button("Reveal selected passwords",e=>{shown.Text="Open: "+(e.UserPassword.Length==0?"(none)":e.UserPassword)+"\nOwner: "+e.OwnerPassword;shown.Visibility=Visibility.Visible;shown.AcceptsReturn=true;});
        // With no opening password the clipboard is left unchanged.
        Button("Copy opening password",e=>{if(e.UserPassword.Length>0)Clipboard.SetText(e.UserPassword);});
        Button("Copy owner password",e=>Clipboard.SetText(e.OwnerPassword));
        // ShowDialog blocks until the backup window closes, so the reload and refilter see any
        // records a restore just added.
        var backup=new Button{Content="Portable encrypted backup / restore…"};backup.Click+=(_,_)=>{new VaultBackupWindow(this).ShowDialog();try{entries=new PasswordVault(null).Read().OrderByDescending(e=>e.CreatedUtc).ToArray();}catch(Exception ex){details.Text="Vault could not be opened: "+ex.Message;}Refresh();};actions.Children.Add(backup);
    }
}

sealed class VaultBackupWindow:Window
{
    public VaultBackupWindow(Window owner)
    {
        Owner=owner;Title="Encrypted vault backup / restore";Width=670;Height=430;Background=System.Windows.Media.Brushes.White;
        var p=new StackPanel{Margin=new Thickness(24)};Content=p;
        p.Children.Add(new TextBlock{Text="Back up passwords with a separate recovery passphrase. The backup can be restored under another Windows account. Anyone with both the backup and passphrase can recover all included passwords. Store them separately. Restoring adds records; it does not replace existing entries.",TextWrapping=TextWrapping.Wrap});
        p.Children.Add(new TextBlock{Text="Recovery passphrase · at least 16 characters",Margin=new Thickness(0,18,0,5)});
        var secret=new PasswordBox();p.Children.Add(secret);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap};
        // Any exception, including one from Backup about the passphrase, is shown in the status
        // line instead of closing the dialog.
        var save=new Button{Content="Create encrypted backup…"};save.Click+=(_,_)=>{try{var d=new SaveFileDialog{Filter="Encrypted vault backup|*.renravikvault",FileName="delivery-vault-backup.renravikvault"};if(d.ShowDialog(this)==true){File.WriteAllBytes(d.FileName,new PasswordVault(null).Backup(secret.Password));status.Text="Encrypted backup saved. Verify it using a restore on the destination account before depending on it.";}}catch(Exception ex){status.Text=ex.Message;}};p.Children.Add(save);
        // The limit is 17 MiB (17 × 1024 × 1024), checked from file metadata before ReadAllBytes
        // so an oversized file is never loaded; Restore returns the number of records it added.
        var restore=new Button{Content="Restore encrypted backup…"};restore.Click+=(_,_)=>{try{var d=new OpenFileDialog{Filter="Encrypted vault backup|*.renravikvault"};if(d.ShowDialog(this)==true){if(new FileInfo(d.FileName).Length>17_825_792)throw new InvalidOperationException("Backup is oversized.");var n=new PasswordVault(null).Restore(File.ReadAllBytes(d.FileName),secret.Password);status.Text=$"Added {n} records, encrypted for this Windows account.";}}catch(Exception ex){status.Text=ex.Message;}};p.Children.Add(restore);
        p.Children.Add(status);
        // Clearing the PasswordBox on close removes the passphrase from the control once the
        // dialog is gone.
        Closed+=(_,_)=>secret.Clear();
    }
}
