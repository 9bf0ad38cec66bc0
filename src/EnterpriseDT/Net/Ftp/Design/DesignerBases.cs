/*
 * Design-time pieces for connection components. A smart-tag action list exposes the server
 * address, port, user name and password: it reads them from the connection and writes them through
 * the component's property descriptors. A verb provider supplies an "Edit Connection..." verb that
 * opens a modal form holding a connection editor. A menu command service keeps added commands
 * alongside the provider's verbs, finds either kind by command ID, invokes them, and shows the
 * verbs as a context menu.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Forms;

namespace EnterpriseDT.Net.Ftp.Design
{
    /// <summary>Smart-tag list of a connection component: its server and login properties.</summary>
    public class ExFTPConnectionActionList : DesignerActionList
    {
        protected DesignerActionItemCollection actions = new DesignerActionItemCollection();

        internal ExFTPConnectionActionList(IComponent component, ComponentDesignerBase designer) : base(component)
        {
            // The first argument of each item must match the name of a public property of this
            // list, because the smart tag binds to that property by name.
            actions.Add(new DesignerActionPropertyItem("ServerAddress", "Server address", null, "Address of the server."));
            actions.Add(new DesignerActionPropertyItem("ServerPort", "Server port", null, "Port of the server."));
            actions.Add(new DesignerActionPropertyItem("UserName", "User name", null, "User name of the account on the server."));
            actions.Add(new DesignerActionPropertyItem("Password", "Password", null, "Password of the account on the server."));
        }

        public override DesignerActionItemCollection GetSortedActionItems()
        {
            return actions;
        }

        /// <summary>Sets a property of the component so that the designer sees the change.</summary>
        protected void SetProperty(string name, object value)
        {
            // Going through the property descriptor raises the component change notifications that
            // a direct assignment would skip. A name the component lacks gives a null descriptor
            // and throws.
            TypeDescriptor.GetProperties(Component)[name].SetValue(Component, value);
        }

        private ExFTPConnection Connection { get { return (ExFTPConnection)Component; } }

        public string ServerAddress
        {
            get { return Connection.ServerAddress; }
            set { SetProperty("ServerAddress", value); }
        }

        public int ServerPort
        {
            get { return Connection.ServerPort; }
            set { SetProperty("ServerPort", value); }
        }

        public string UserName
        {
            get { return Connection.UserName; }
            set { SetProperty("UserName", value); }
        }

        public string Password
        {
            get { return Connection.Password; }
            set { SetProperty("Password", value); }
        }
    }
}

/// <summary>
/// The designer verbs of a connection component; "Edit Connection..." opens the form that
/// CreateConnectionForm makes.
/// </summary>
public class VerbProviderBase
{
    private IComponent component;
    private DesignerVerbCollection contextMenu = new DesignerVerbCollection();

    public VerbProviderBase(IComponent component)
    {
        this.component = component;
        // The provider's only verb; its handler edits the component the provider was made for.
        contextMenu.Add(new DesignerVerb("Edit Connection...", new EventHandler(OnEditConnection)));
    }

    /// <summary>The verbs offered in the component's context menu.</summary>
    public DesignerVerbCollection ContextMenu { get { return contextMenu; } }

    /// <summary>The form that edits the connection: a property editor over it.</summary>
    protected virtual Form CreateConnectionForm(ExFTPConnection conn)
    {
        // Virtual, so that subclasses can supply another editing form; the base form shows a
        // connection editor filling the whole window, bound to the given connection.
        Form form = new Form();
        form.Text = "Connection";
        form.Size = new Size(400, 500);
        FTPConnectionEditor editor = new FTPConnectionEditor();
        editor.Dock = DockStyle.Fill;
        editor.Connection = conn;
        form.Controls.Add(editor);
        return form;
    }

    private void OnEditConnection(object sender, EventArgs e)
    {
        // The using block disposes the form, and the editor inside it, once the modal dialog
        // closes.
        using (Form form = CreateConnectionForm((ExFTPConnection)component))
            form.ShowDialog();
    }
}

/// <summary>The menu command service of a connection component: its commands and verbs.</summary>
public class ComponentMenuDesignerBase : IMenuCommandService
{
    private List<MenuCommand> commands = new List<MenuCommand>();
    private DesignerVerbCollection verbs;

    public ComponentMenuDesignerBase(IComponent component)
    {
        // NewVerbs is virtual and is called from this constructor, so an override runs before the
        // subclass's own constructor body and cannot rely on fields that body sets.
        verbs = NewVerbs(component).ContextMenu;
    }

    /// <summary>
    /// The verb collection kept here belongs to the provider, so AddVerb and RemoveVerb change the
    /// same list that the provider exposes.
    /// </summary>
    protected virtual VerbProviderBase NewVerbs(IComponent component)
    {
        return new VerbProviderBase(component);
    }

    public DesignerVerbCollection Verbs { get { return verbs; } }

    public void AddCommand(MenuCommand command) { commands.Add(command); }

    public void RemoveCommand(MenuCommand command) { commands.Remove(command); }

    public void AddVerb(DesignerVerb verb) { verbs.Add(verb); }

    public void RemoveVerb(DesignerVerb verb) { verbs.Remove(verb); }

    /// <summary>
    /// Commands are searched before verbs, so when a command and a verb share an ID the command
    /// wins; null means neither exists.
    /// </summary>
    public MenuCommand FindCommand(CommandID commandID)
    {
        foreach (MenuCommand c in commands)
            if (c.CommandID.Equals(commandID))
                return c;
        foreach (DesignerVerb v in verbs)
            if (v.CommandID.Equals(commandID))
                return v;
        return null;
    }

    /// <summary>
    /// Returns false when no command or verb has the ID; otherwise the one found is invoked and the
    /// result is true.
    /// </summary>
    public bool GlobalInvoke(CommandID commandID)
    {
        MenuCommand c = FindCommand(commandID);
        if (c == null)
            return false;
        c.Invoke();
        return true;
    }

    /// <summary>Shows the verbs as a context menu at the screen position.</summary>
    public void ShowContextMenu(CommandID menuID, int x, int y)
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        foreach (DesignerVerb v in verbs)
        {
            // The local copy gives each menu item its own verb to invoke; a disabled verb appears
            // as a disabled item.
            DesignerVerb verb = v;
            menu.Items.Add(verb.Text, null, delegate { verb.Invoke(); }).Enabled = verb.Enabled;
        }
        // A new menu is built on every call and shown at the given screen point.
        menu.Show(new Point(x, y));
    }
}
