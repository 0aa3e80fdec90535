/*
 * Drives a WPF window that connects to a SQL Server instance as an administrator and creates,
 * deletes and maintains an application database with its login, database users, tables and a
 * one-row configuration record. All database work runs on the UI thread over one shared
 * SqlConnection opened on master. Statements that start with 'use [name]' switch that connection's
 * current database, and later statements without such a prefix run in whatever database was
 * selected last. Handlers coordinate through button enabled states and the flags gbDatabaseExist,
 * gbDatabaseConnected and gbDatabaseIsSynced. A background worker wakes every two seconds and
 * marshals a status check to the UI thread, which shows a progress indicator while the
 * configuration row's DbState is anything other than SYNCED.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrineZo.Crypt;
using Microsoft.Win32;
using Galvenix = BrineZo.Properties;


namespace DataBaseConfig
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One connection shared by every query in the window. It is opened on master, and each
        /// 'use [...]' sent through it changes its current database for all later commands.
        /// </summary>
        private SqlConnection gDbConnection;
        /// <summary>
        /// Rows shown in AccessGroupSelect. GetAccessGroups builds this list, and
        /// UpdateAccessGroups edits these same objects through the control's Items and then rebinds
        /// the list.
        /// </summary>
        private List<AccessGroup> gListAccessGroup;

        /// <summary>
        /// True while the application database is known to exist. GalvenixDatabaseSyncActive
        /// returns false without querying while it is false. GetAccessGroups reads stored names and
        /// selections only while it is true. btnDeleteDatabase_Click clears it before its first
        /// drop.
        /// </summary>
        private bool gbDatabaseExist;
        /// <summary>
        /// Whether MMBB1_Configuration has an Options column. It drives the enabled state of the
        /// picture-support toggle and its label.
        /// </summary>
        private bool gbPictureSupportPossible;
        /// <summary>
        /// Set after a successful connect. It decides whether the next connect clears the
        /// access-group list. EnableGalvenixDatabaseData keeps the password eye icons visible while
        /// it is set, even when the credential fields are disabled.
        /// </summary>
        private bool gbDatabaseConnected;
        /// <summary>
        /// True means the poller has seen a finished synchronisation and stops querying. Connecting
        /// to an existing database, creating one, or changing DbState sets it back to false, which
        /// resumes polling.
        /// </summary>
        private bool gbDatabaseIsSynced;

        /// <summary>
        /// Login name for the application database, taken from the create form or read back from
        /// MMBB1_Configuration by GetGalvenixDbUser.
        /// </summary>
        private string gstrGalvenixDbUsername = "";
        /// <summary>
        /// Plain-text password for that login. It is written to MMBB1_Configuration only through
        /// StringEncryptDecrypt.Encrypt and read back only through Decrypt.
        /// </summary>
        private string gstrGalvenixDbPassword = "";



        /// <summary>
        /// Fills the form with defaults and starts the status poller.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            // The worker's callbacks run on the UI thread, which is busy with this constructor.
            // The first check therefore cannot run before gDbConnection is assigned below. While
            // no database is known to exist, the check does not touch the connection at all.
            BackgroundWorker workerDbSync = new BackgroundWorker();
            workerDbSync.DoWork += WorkerDbSync_DoWork; // DoWork is required
            workerDbSync.WorkerReportsProgress = false;
            workerDbSync.WorkerSupportsCancellation = false;
            workerDbSync.RunWorkerAsync(0);

            // Defaults used when the registry holds no instance name: this machine and instance
            // ACE.
            tbServer.Text = Environment.MachineName;
            tbInstance.Text = "ACE";
            try
            {
                // Registry.GetValue returns null when the key is missing and the given empty
                // default when the value is missing, and both cases keep the defaults. A value of
                // a non-string type makes the cast throw, which reaches the catch below.
                string strSqlServerInstance = (string)Registry.GetValue( 
                    GalvenixConstants.AceDBRegKey, 
                    "SQLServerInstanceName", "" );
                if ( !string.IsNullOrEmpty( strSqlServerInstance ) )
                {
                    // The value is split at its first backslash: "SRV01\ACE" gives server SRV01
                    // and instance ACE, and "SRV01\A\B" gives instance "A\B". Without a backslash,
                    // IndexOf returns -1 and Substring throws before either box is assigned. The
                    // error is shown and both defaults stay.
                    tbServer.Text = strSqlServerInstance.Substring( 0, strSqlServerInstance.IndexOf( @"\" ) );
                    tbInstance.Text = strSqlServerInstance.Substring( strSqlServerInstance.IndexOf( @"\" ) + 1 );
                }
            }
            catch ( Exception exception )
            {
                System.Windows.MessageBox.Show( exception.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }

            // Administrator account prefilled for the connect; its password must be typed in.
            tbUsername.Text = "sa";
            tbPasswordHidden.Password = "";
            tbPasswordVisible.Text = "";

            // The database name is fixed. This is the only place that sets the box's enabled
            // state, so every query and registry entry in the window uses this name.
            tbGalvenixDatabase.Text = "Galvenix";
            tbGalvenixDatabase.IsEnabled = false;
            tbGalvenixUsername.Text = "";
            tbGalvenixPasswordHidden.Password = "";
            tbGalvenixPasswordVisible.Text = "";
            tbGalvenixConfirmPasswordHidden.Password = "";
            tbGalvenixConfirmPasswordVisible.Text = "";
            // The credential fields stay locked until a connect finds no database.
            EnableGalvenixDatabaseData( false );

            // Created without a connection string, which ConnectDatabase fills in. Closing this
            // unopened connection in btnConnect_Click does nothing.
            gDbConnection = new SqlConnection();
        }

        /// <summary>
        /// Connects to master with the entered administrator account. It then sets the buttons
        /// according to whether the application database exists and loads the stored login into the
        /// credential fields. Every path restores the cursor in the finally block.
        /// </summary>
        private void btnConnect_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // ConnectDatabase assigns a new ConnectionString, which SqlConnection rejects
                // while the connection is open, so the previous connection is closed first.
                // Closing an already closed connection does nothing.
                gDbConnection.Close(); // close previous DB connection

                // The list is only cleared when a previous connect succeeded. It stays null until a
                // connect finds the database or a database is created.
                if ( gbDatabaseConnected )
                {
                    // Setting the source to null and then back to the cleared list makes the
                    // control drop the old rows.
                    gListAccessGroup?.Clear();
                    AccessGroupSelect.ItemsSource = null;
                    AccessGroupSelect.ItemsSource = gListAccessGroup;
                    gbDatabaseConnected = false;
                    gbDatabaseExist = false;
                }
                // Everything that needs a live database is disabled until the connect below
                // succeeds, and a failed connect leaves it disabled.
                btnCreateDatabase.IsEnabled = false;
                btnDeleteDatabase.IsEnabled = false;
                btnSyncronizeDatabase.IsEnabled = false;
                btnApplyAccessGroups.IsEnabled = false;
                btnPictureSupport.IsEnabled = false;
                labelPictureSupport.IsEnabled = false;
                EnableGalvenixDatabaseData( false );

                // Checks run in this order and only the first empty field is reported. A field
                // holding only whitespace counts as empty.
                if ( tbServer.Text.Trim() == "" )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_Servername, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }
                else if ( tbInstance.Text.Trim() == "" )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_Database, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }
                else if ( tbUsername.Text.Trim() == "" )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_Username, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }
                else
                {
                    // Reads whichever of the two password controls is currently shown, so the
                    // value is right whether or not the eye toggle is on.
                    string strPassword = GetPasswordText( tbPasswordHidden, tbPasswordVisible );

                    if ( strPassword.Trim() == "" )
                    {
                        System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_Password, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                            MessageBoxButton.OK, MessageBoxImage.Hand );
                    }
                    else
                    {
                        try
                        {
                            // ConnectDatabase either returns true or throws. A failed open is
                            // reported by the catch below, and the buttons stay disabled.
                            if ( ConnectDatabase( tbServer.Text, tbInstance.Text, @"master", tbUsername.Text, strPassword ) )
                            {
                                gbDatabaseConnected = true;
                                // GalvenixDatabaseExist also returns false after a query error,
                                // and that case takes the create branch.
                                if ( GalvenixDatabaseExist() )
                                {
                                    gbDatabaseExist = true;
                                    // Clearing the flag restarts the polling of the synchronisation status.
                                    gbDatabaseIsSynced = false;
                                    // gbDatabaseExist must already be true when GetAccessGroups
                                    // runs, or it skips reading stored names and selections.
                                    // IsPictureSupportPossible also switches the connection into
                                    // the application database, and later unprefixed commands rely
                                    // on that.
                                    gbPictureSupportPossible = IsPictureSupportPossible();
                                    btnCreateDatabase.IsEnabled = false;
                                    btnDeleteDatabase.IsEnabled = true;
                                    btnSyncronizeDatabase.IsEnabled = true;
                                    gListAccessGroup = GetAccessGroups( false );
                                    AccessGroupSelect.ItemsSource = gListAccessGroup;
                                    btnApplyAccessGroups.IsEnabled = true;
                                    btnPictureSupport.IsEnabled = gbPictureSupportPossible;
                                    labelPictureSupport.IsEnabled = gbPictureSupportPossible;
                                    // The toggle reflects the stored Options value. A read error
                                    // also gives false here.
                                    btnPictureSupport.IsChecked = IsPictureSupportEnabled();
                                    EnableGalvenixDatabaseData( false );
                                }
                                else
                                {
                                    gbDatabaseExist = false;
                                    btnCreateDatabase.IsEnabled = true;
                                    btnDeleteDatabase.IsEnabled = false;
                                    btnSyncronizeDatabase.IsEnabled = false;
                                    // No database yet, so the credential fields are opened for the
                                    // create step.
                                    EnableGalvenixDatabaseData( true );
                                }
                            }

                            // Runs only after a successful connect. It starts from fixed defaults
                            // and replaces them with the stored login when one can be read. The
                            // values go into the hidden, visible and confirm boxes alike, so they
                            // match whichever control is shown.
                            GetGalvenixDbUser();
                            tbGalvenixUsername.Text = gstrGalvenixDbUsername;
                            tbGalvenixPasswordHidden.Password = gstrGalvenixDbPassword;
                            tbGalvenixPasswordVisible.Text = gstrGalvenixDbPassword;
                            tbGalvenixConfirmPasswordHidden.Password = gstrGalvenixDbPassword;
                            tbGalvenixConfirmPasswordVisible.Text = gstrGalvenixDbPassword;
                        }
                        catch ( Exception ex )
                        {
                            System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                                MessageBoxButton.OK, MessageBoxImage.Hand );
                        }
                    }
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        
        /// <summary>
        /// Creates the application database in four stages, each in its own try. The stages are:
        /// the database and its registry entries, the login and database users, the tables with the
        /// initial access groups, and the configuration row. A failure in the first two stages
        /// returns. A failure in the table stage is reported, but the configuration insert is still
        /// tried.
        /// </summary>
        private void btnCreateDatabase_Click (object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // All validation runs before any change. The confirm password must match exactly,
                // including whitespace.
                if ( tbGalvenixUsername.Text.Trim() == "" )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_Username, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                }

                string strPassword = GetPasswordText( tbGalvenixPasswordHidden, tbGalvenixPasswordVisible );

                if ( strPassword.Trim() == "" )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_GalvenixPassword, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                }

                if ( GetPasswordText( tbGalvenixConfirmPasswordHidden, tbGalvenixConfirmPasswordVisible ) != strPassword )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Error_PasswordsDontMatch, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                }
                // Kept in fields because the configuration insert at the end stores them.
                gstrGalvenixDbUsername = tbGalvenixUsername.Text;
                gstrGalvenixDbPassword = strPassword;

                try
                {
                    // 'use master' is sent as its own statement first, so the create runs from
                    // master whatever database the connection was in.
                    string strSqlCommand = @"use master; create database [" + tbGalvenixDatabase.Text + @"];";

                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                    // SetRegistryForGalvenixDatabase reports its own errors and does not throw, so
                    // a registry failure does not stop creation.
                    SetRegistryForGalvenixDatabase( GalvenixConstants.Database, tbGalvenixDatabase.Text, @"GALVENIX Database - database name" );
                    SetRegistryForGalvenixDatabase( GalvenixConstants.Username, tbGalvenixUsername.Text, @"GALVENIX Database - user name" );

                    btnCreateDatabase.IsEnabled = false;
                    btnDeleteDatabase.IsEnabled = true;
                    btnSyncronizeDatabase.IsEnabled = false;
                    gbDatabaseExist = true;
                    EnableGalvenixDatabaseData( false );
                }
                catch ( Exception ex )
                {
                    System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                }

                try
                {
                    // SqlName brackets the login name and SqlLiteral doubles quotes in the
                    // password. For example, a password a'b is sent as N'a''b'.
                    string strSqlCommand = "use master; create login " + SqlName( tbGalvenixUsername.Text )
                        + @" with Password = N'" + SqlLiteral( strPassword ) + @"';";

                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                    // Everything after 'use' runs inside the new database. The entered login gets
                    // a user in db_datareader, and bsuser is created with no FOR LOGIN clause and
                    // added to db_owner.
                    strSqlCommand = "use [" + tbGalvenixDatabase.Text
                        + @"]; create user " + SqlName( tbGalvenixUsername.Text ) + @" for Login " + SqlName( tbGalvenixUsername.Text )
                        + @" with DEFAULT_SCHEMA = db_datareader;"
                        + @"alter role Db_DataReader add member " + SqlName( tbGalvenixUsername.Text ) + @";"
                        + @"create user bsuser with DEFAULT_SCHEMA=dbo;"
                        + @"alter role Db_Owner add member BSUSER";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                    // Sets the new database as the login's default database.
                    strSqlCommand = "alter login " + SqlName( tbGalvenixUsername.Text ) + " with Default_Database = [" + tbGalvenixDatabase.Text + "];";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }
                catch ( Exception ex )
                {
                    System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                    return;
                }

                try
                {
                    // The picture-support check later relies on the Options column of
                    // MMBB1_Configuration, and the stored credentials rely on the
                    // GalvenixDbUsername column. Databases created without them count as old.
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; create table [MMBB1_Users] (
                                               	                    Id                  nvarchar(50)    NOT NULL, 
	                                                                FirstName           nvarchar(70)    NOT NULL,
                            	                                    MiddleName          nvarchar(70),
	                                                                LastName            nvarchar(70)    NOT NULL,
                                                                    WiegandUserValue1   nvarchar(19)    NOT NULL,
                                                                    FingerOne           int             NOT NULL,
                                                                    FingerTwo           int             NOT NULL                                                
	                                                         );" +
                    @"create table [MMBB1_AccessGroup] (
                        	                                Name                nvarchar(70)    NOT NULL
	                                                         );" +
                    @"create table [MMBB1_User_Xref_AccessGroup] (
                                                                    User_Id             nvarchar(50)    NOT NULL,
	                                                                AccessGroup_Name    nvarchar(70)    NOT NULL
	                                                         );" +
                    @"create table [MMBB1_User_Biometrics] (
	                                                                User_Id             nvarchar(50)    NOT NULL,
                        	                                        Biometric_Type      int             NOT NULL,
                        	                                        Biometric_Format    int             NOT NULL,
                                                                    Biometric_Data      varbinary(max)
	                                                         );" +
                    @"create table [MMBB1_PersclassID_Xref_AccessGroup] (
                        	                                PersClassId         nvarchar(70)    NOT NULL,
                        	                                Name                nvarchar(70)    NOT NULL
	                                                         );" +
                    @"create table [MMBB1_Configuration] (
                        	                                DbState             nvarchar(10)    NOT NULL,
                        	                                CreationTime        nvarchar(19)    NOT NULL,
                        	                                LastSyncTime        nvarchar(19)    NOT NULL,
                        	                                Options             nvarchar(100)           ,   
                        	                                GalvenixDbUsername    nvarchar(100)           , 
                        	                                GalvenixDbPassword    nvarchar(max)   
	                                                         );";

                    // The six create statements are split into one command each. All of them land
                    // in the new database because of the leading 'use'.
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                    // Passing true marks every access group selected. UpdateAccessGroups(false)
                    // below then writes all of them into MMBB1_AccessGroup and the PersClassID
                    // cross-reference without showing its summary message.
                    gListAccessGroup = GetAccessGroups( true );
                    AccessGroupSelect.ItemsSource = gListAccessGroup;
                    btnSyncronizeDatabase.IsEnabled = true;
                    btnApplyAccessGroups.IsEnabled = true;

                    // The table just created has the Options column, so picture support is allowed
                    // without a check.
                    gbPictureSupportPossible = true;
                    btnPictureSupport.IsEnabled = gbPictureSupportPossible;
                    labelPictureSupport.IsEnabled = gbPictureSupportPossible;

                    UpdateAccessGroups( false );

                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Info_Db_Created, Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                        MessageBoxButton.OK, MessageBoxImage.Information );
                }
                catch ( Exception ex )
                {
                    System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }

                try
                {
                    DateTime utc = DateTime.UtcNow;
                    // The format yields 19 characters: 4+1+2+1+2 for the date, one space, and
                    // 2+1+2+1+2 for the time. That fits the nvarchar(19) time columns.
                    string utcString = utc.ToString( "yyyy.MM.dd HH:mm:ss" );

                    // This handler does not touch the toggle, so the stored option follows its
                    // current checked state.
                    string strOption = btnPictureSupport.IsChecked == true ? GalvenixConstants.PictureSupport : "";

                    // One row holds the whole configuration: state CREATED, creation time, empty
                    // LastSyncTime, options, the login name and the encrypted password. Later
                    // updates have no WHERE clause and act on this row.
                    string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"]; Insert into [MMBB1_Configuration] ( DbState, CreationTime, LastSyncTime, Options, GalvenixDbUsername, GalvenixDbPassword" +
                                @" ) Values (N'CREATED', N'" + $"{utcString}" + @"', N'', N'" + strOption +
                                @"', N'" + SqlLiteral( gstrGalvenixDbUsername ) + @"', N'" + SqlLiteral( StringEncryptDecrypt.Encrypt( gstrGalvenixDbPassword ) ) + @"');";

                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    // CREATED is not SYNCED, so restarting the poll makes the progress indicator
                    // appear.
                    gbDatabaseIsSynced = false;
                }
                catch ( Exception ex )
                {
                    System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Removes the application database after two confirmations, both defaulting to No. Each
        /// removal step has its own try, so one failure does not stop the rest. Messages collect in
        /// strErrorMessage and are shown once at the end, after the cursor is restored.
        /// </summary>
        private void btnDeleteDatabase_Click (object sender, RoutedEventArgs e)
        {
            if ( System.Windows.MessageBox.Show(
                Galvenix.GalvenixDbCfgResources.Msg_Confirm_DB_Delete, 
                Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) != MessageBoxResult.Yes )
            {
                return;
            }
            if ( System.Windows.MessageBox.Show(
                Galvenix.GalvenixDbCfgResources.Msg_Confirm_DB_Delete_2, 
                Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) != MessageBoxResult.Yes )
            {
                return;
            }

            string strErrorMessage = @"";

            // Cleared before any drop so the status poll stops querying the database while it is
            // being removed.
            gbDatabaseExist = false;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // Four of the tables go in one statement. MMBB1_Configuration and
                    // MMBB1_User_Biometrics follow in their own steps.
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; drop table [MMBB1_Users], [MMBB1_AccessGroup], [MMBB1_User_Xref_AccessGroup], [MMBB1_PersclassID_Xref_AccessGroup];";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = @"Drop tables: " + ex.Message + "\n\n";
                }
                try
                {
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; drop table [MMBB1_Configuration];";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Drop table MMBB1_Configuration: " + ex.Message + "\n\n";
                }
                try
                {
                    // A failure here is ignored and adds nothing to the message.
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; drop table [MMBB1_User_Biometrics];";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }
                catch ( Exception )
                {
                }
                try
                {
                    // The database users are dropped inside the database before the login is
                    // dropped in master. Each of these steps pauses 200 ms before the next.
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; drop user BSUSER;";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    System.Threading.Thread.Sleep( 200 );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Delete BSUSER: " + ex.Message + "\n\n";
                }
                try
                {
                    string strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; drop user " + SqlName( tbGalvenixUsername.Text ) + ";";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    System.Threading.Thread.Sleep( 200 );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Delete Galvenix-User: " + ex.Message + "\n\n";
                }
                try
                {
                    string strSqlCommand = @"use master; drop login " + SqlName( tbGalvenixUsername.Text ) + ";";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    System.Threading.Thread.Sleep( 200 );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Delete Galvenix-Login: " + ex.Message + "\n\n";
                }
                try
                {
                    // Single-user mode with rollback immediate rolls back and disconnects other
                    // sessions, so they cannot block the drop below.
                    string strSqlCommand = @"use master; alter database [" + tbGalvenixDatabase.Text + @"] set single_user with rollback immediate;";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    System.Threading.Thread.Sleep( 200 );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Set Database offline: " + ex.Message + "\n\n";
                }

                try
                {
                    // The buttons are reset to the no-database state before the drop. The
                    // existence check below switches create and delete back if the database is
                    // still there.
                    btnCreateDatabase.IsEnabled = true;
                    btnDeleteDatabase.IsEnabled = false;
                    btnSyncronizeDatabase.IsEnabled = false;
                    AccessGroupSelect.ItemsSource = null;
                    btnApplyAccessGroups.IsEnabled = false;
                    btnPictureSupport.IsEnabled = false;
                    labelPictureSupport.IsEnabled = false;

                    string strSqlCommand = @"use master;" + @"drop database [" + tbGalvenixDatabase.Text + @"];";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }
                catch ( Exception ex )
                {
                    strErrorMessage = strErrorMessage + @"Delete Database: " + ex.Message + "\n\n";
                }

                // The final existence check decides the outcome, not the collected errors. If the
                // database is still present, "Database NOT deleted!" is appended. If it is gone
                // with errors, the "with errors" note is appended. If it is gone without errors,
                // the info message is shown.
                if ( GalvenixDatabaseExist() )
                {
                    gbDatabaseExist = true;
                    btnCreateDatabase.IsEnabled = false;
                    btnDeleteDatabase.IsEnabled = true;

                    strErrorMessage = strErrorMessage + @"Database NOT deleted!";
                }
                else
                {
                    gbDatabaseExist = false;
                    if ( strErrorMessage != @"" )
                    {
                        strErrorMessage = strErrorMessage + @"Database with errors deleted!";
                    }
                }

                // The credential fields open again so a new database can be created.
                EnableGalvenixDatabaseData( true );
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // Shown after the finally block, so the normal cursor is back while the box is open.
            if ( strErrorMessage != @"" )
            {
                System.Windows.MessageBox.Show( strErrorMessage, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            else
            {
                System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Info_Db_Deleted, Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                    MessageBoxButton.OK, MessageBoxImage.Information );
            }   
        }

        /// <summary>
        /// Asks for confirmation and then marks the database for synchronisation.
        /// ActivateDbSynchronisation shows its own error, so only success gets a message here.
        /// </summary>
        private void btnSyncronizeDatabase_Click (object sender, RoutedEventArgs e)
        {
            if ( System.Windows.MessageBox.Show(
                    Galvenix.GalvenixDbCfgResources.Msg_Confirm_Db_sync, 
                    Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) == MessageBoxResult.Yes )
            {
                if ( ActivateDbSynchronisation() )
                {
                    System.Windows.MessageBox.Show(
                        Galvenix.GalvenixDbCfgResources.Msg_Info_Db_sync_started, 
                        Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                        MessageBoxButton.OK, MessageBoxImage.Information );
                }
            }
        }

        /// <summary>
        /// Sets the configuration row to NOT SYNCED with the current UTC time and clears
        /// gbDatabaseIsSynced so the poller shows the progress indicator. After showing the error,
        /// it returns false when the update fails.
        /// </summary>
        private bool ActivateDbSynchronisation ()
        {
            try
            {
                DateTime utc = DateTime.UtcNow;
                string utcString = utc.ToString( "yyyy.MM.dd HH:mm:ss" );

                // The update has no WHERE clause, so it changes every row of MMBB1_Configuration.
                string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"]; update MMBB1_Configuration set DbState=N'NOT SYNCED', LastSyncTime=N'" + $"{utcString}" + @"';";
                ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                gbDatabaseIsSynced = false;

                return true;
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            return false;
        }

        private void SetRegistryForGalvenixDatabase( string name, string value, string description )
        {
            try
            {
                string strRegPath = GalvenixConstants.GalvenixDbRegKey + name;
                Registry.SetValue( strRegPath, @"@value", value, RegistryValueKind.String );
                Registry.SetValue( strRegPath, @"@type", new byte[] { 0x53, 0x00 }, RegistryValueKind.Binary );
                Registry.SetValue( strRegPath, @"@description", description, RegistryValueKind.String );
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
        }

        private string GetRegistryForGalvenixDatabase ( string name )
        {
            string strRegPath = GalvenixConstants.GalvenixDbRegKey + name ;
            return (string) Registry.GetValue( strRegPath, @"@value", null );
        }

        /// <summary>
        /// Looks the name up in sys.databases, which is visible from any current database. It
        /// returns true when a row comes back. After an error it shows the message and returns
        /// false.
        /// </summary>
        private bool GalvenixDatabaseExist()
        {
            bool bExist = false;

            try
            {
                SqlCommand sqlCommand = gDbConnection.CreateCommand();
                // SqlLiteral doubles any quotes in the name before it goes into the literal.
                sqlCommand.CommandText = @"Select name from sys.databases where name = N'" + SqlLiteral( tbGalvenixDatabase.Text ) + @"';";
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                if ( sqlResult.Read() )
                {
                    bExist = true;
                }
                sqlResult.Close();
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            return bExist;
        }

        /// <summary>
        /// Used by the poller. It returns false without a query when no database is known or a
        /// finished sync has already been seen. Otherwise it reads the first configuration row and
        /// reports active for any DbState other than SYNCED, compared without case. Nothing in this
        /// window writes SYNCED.
        /// </summary>
        private bool GalvenixDatabaseSyncActive ()
        {
            if ( !gbDatabaseExist )
            {
                return false;
            }
            if ( gbDatabaseIsSynced )
            {
                return false;
            }

            bool bActive = false;
            try
            {
                SqlCommand sqlCommand = gDbConnection.CreateCommand();

                string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"];";
                // Both statements use the same SqlCommand. The 'use' switches the connection, so
                // the unqualified table name resolves in the application database.
                ExecuteDatabaseCommand( strSqlCommand, sqlCommand );

                strSqlCommand = @"Select DbState, LastSyncTime from MMBB1_Configuration;";
                sqlCommand.CommandText = strSqlCommand;
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                // No row counts as not active.
                if ( sqlResult.Read() )
                {
                    if ( !string.Equals( sqlResult.GetString( 0 ), @"SYNCED", StringComparison.OrdinalIgnoreCase ) )
                    {
                        bActive = true;
                    }
                }
                sqlResult.Close();
            }
            catch ( Exception )
            {
            }
            // Errors are swallowed and count as not active, so no box is raised by a check that
            // repeats every two seconds. ShowDbSyncActive then sets gbDatabaseIsSynced and stops
            // querying.
            return bActive;
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA.COLUMNS of the application database for an Options column in
        /// MMBB1_Configuration. Errors are shown and give false.
        /// </summary>
        private bool IsPictureSupportPossible ()
        {
            bool bPictureSupport = false;

            try
            {
                SqlCommand sqlCommand = gDbConnection.CreateCommand();

                string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"];";
                ExecuteDatabaseCommand( strSqlCommand, sqlCommand );

                strSqlCommand = @"Select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = N'MMBB1_Configuration' and COLUMN_NAME = N'Options';";
                sqlCommand.CommandText = strSqlCommand;
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                if ( sqlResult.Read() )
                {
                    bPictureSupport = true;
                }
                sqlResult.Close();
            }
            catch ( Exception ex )
            {
                bPictureSupport = false;
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            return bPictureSupport;
        }

        /// <summary>
        /// Resets the credential fields to fixed defaults. If the database exists and
        /// MMBB1_Configuration has a GalvenixDbUsername column, it overwrites them from the first
        /// configuration row. Without MARS, a connection can hold only one open reader, so the
        /// column check's reader is closed before the second query.
        /// </summary>
        private void GetGalvenixDbUser ()
        {
            gstrGalvenixDbUsername = @"Galvenix";
            gstrGalvenixDbPassword = @"Galvenix";

            if ( gbDatabaseExist )
            {
                try
                {
                    SqlCommand sqlCommand = gDbConnection.CreateCommand();

                    string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"];";
                    ExecuteDatabaseCommand( strSqlCommand, sqlCommand );

                    strSqlCommand = @"Select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = N'MMBB1_Configuration' and COLUMN_NAME = N'GalvenixDbUsername';";
                    sqlCommand.CommandText = strSqlCommand;
                    SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                    if ( sqlResult.Read() )
                    {
                        sqlResult.Close();

                        sqlCommand.CommandText = @"Select GalvenixDbUsername, GalvenixDbPassword from MMBB1_Configuration;";
                        sqlResult = sqlCommand.ExecuteReader();
                        if ( sqlResult.Read() )
                        {
                            gstrGalvenixDbUsername = sqlResult.GetString( 0 );
                            // If the password column is NULL, GetString throws after the username
                            // has already been replaced. That leaves the stored username with the
                            // default password, and the catch shows the error.
                            gstrGalvenixDbPassword = StringEncryptDecrypt.Decrypt( sqlResult.GetString( 1 ) );
                        }
                    }
                    // Closes whichever reader is current: the column check's reader when the
                    // column is missing, otherwise the data query's reader.
                    sqlResult.Close();
                }
                catch ( Exception ex )
                {
                    System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand );
                }
            }
        }

        /// <summary>
        /// Reads Options from the first configuration row and reports whether it contains the
        /// picture-support token. Read errors are shown and give false.
        /// </summary>
        private bool IsPictureSupportEnabled()
        {
            bool bPictureSupport = false;

            try
            {
                SqlCommand sqlCommand = gDbConnection.CreateCommand();

                string strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"];";
                ExecuteDatabaseCommand( strSqlCommand, sqlCommand );

                strSqlCommand = @"Select Options from [MMBB1_Configuration];";
                sqlCommand.CommandText = strSqlCommand;
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                // Any Options text containing "PS" counts as enabled. A NULL value counts as no
                // options.
                if ( ( sqlResult.Read() ) && ( !sqlResult.IsDBNull( 0 ) ) && ( sqlResult.GetString( 0 ).Contains( GalvenixConstants.PictureSupport ) ) )
                {
                    bPictureSupport = true;
                }
                sqlResult.Close();
            }
            catch ( Exception ex )
            {
                bPictureSupport = false;
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            return bPictureSupport;
        }

        /// <summary>
        /// Builds one AccessGroup per person class in three passes. First it loads the classes with
        /// their display text as both names. Next it replaces the names with any stored mapping in
        /// MMBB1_PersclassID_Xref_AccessGroup. Finally it marks selected those whose name is in
        /// MMBB1_AccessGroup. The last two passes run only when the database exists and bSelectAll
        /// is false.
        /// </summary>
        private List<AccessGroup> GetAccessGroups ( bool bSelectAll )
        {
            List<AccessGroup> listAccessGroup = new List<AccessGroup>();

            string strSqlCommand;
            SqlCommand sqlCommand = gDbConnection.CreateCommand();
            SqlDataReader sqlResult;

            try
            {
                strSqlCommand = "use [" + tbGalvenixDatabase.Text + @"];";
                ExecuteDatabaseCommand( strSqlCommand, sqlCommand );

                // The three-part name reads another database whatever the connection's current one
                // is. Classes with PersClassType W are left out.
                strSqlCommand = @"Select persclassid, displaytextcustomer from acedb.bsuser.persclasses where PersClassType <> N'W';";
                sqlCommand.CommandText = strSqlCommand;
                sqlResult = sqlCommand.ExecuteReader();

                while ( sqlResult.Read() )
                {
                    // The name and old name start equal, so UpdateAccessGroups sees no rename
                    // until the user edits the name.
                    AccessGroup accessGroup = new AccessGroup
                                                {
                                                    IsSelected = bSelectAll,
                                                    PersClassID = sqlResult.GetString( 0 ),
                                                    PersclassName = sqlResult.GetString( 1 ),
                                                    AccessgroupName = sqlResult.GetString( 1 ),
                                                    oldAccessgroupName = sqlResult.GetString( 1 )
                };
                    listAccessGroup.Add( accessGroup );
                }
                sqlResult.Close();
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
                // An error while loading the classes returns whatever was read before it.
                return listAccessGroup;
            }

            try
            {
                if ( gbDatabaseExist && !bSelectAll )
                {
                    // The reader is closed after each lookup because the next ExecuteReader on
                    // this connection needs the previous one closed. Only the first matching
                    // mapping row is used.
                    foreach ( AccessGroup accessGroup in listAccessGroup )
                    {
                        sqlCommand.CommandText = @"Select name from MMBB1_PersclassID_Xref_AccessGroup where PersClassID=N'" + SqlLiteral( accessGroup.PersClassID ) + @"';";
                        sqlResult = sqlCommand.ExecuteReader();

                        if ( sqlResult.Read() )
                        {
                            accessGroup.AccessgroupName = sqlResult.GetString( 0 );
                            accessGroup.oldAccessgroupName = sqlResult.GetString( 0 );
                        }
                        sqlResult.Close();
                    }
                }
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }

            try
            {
                // Runs after the mapping pass, so membership is checked by the mapped name.
                // Example: a class shown as Staff but mapped to Office staff is selected only if
                // MMBB1_AccessGroup holds Office staff.
                if ( gbDatabaseExist && !bSelectAll )
                {
                    foreach ( AccessGroup accessGroup in listAccessGroup )
                    {
                        sqlCommand.CommandText = @"Select name from MMBB1_AccessGroup where Name=N'" + SqlLiteral( accessGroup.AccessgroupName ) + @"';";
                        sqlResult = sqlCommand.ExecuteReader();

                        if ( sqlResult.Read() )
                        {
                            accessGroup.IsSelected = true;
                        }
                        sqlResult.Close();
                    }
                }
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }

            // Closing again is harmless when the loops already closed the reader. The variable
            // holds the last reader opened, which is the class query's reader when the lookups
            // were skipped.
            sqlResult.Close();
            sqlResult.Dispose();

            return listAccessGroup;
        }

        /// <summary>
        /// Writes the current selections and then marks the database for synchronisation. The
        /// second call also runs when the update reported errors.
        /// </summary>
        private void btnApplyPersonalGrpoups_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                UpdateAccessGroups( true );
                ActivateDbSynchronisation();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Writes the control's access-group rows to the database in two phases. The first applies
        /// renames and inserts each selected group and its PersClassID mapping if they are missing.
        /// The second deletes each stored group that is not selected, asking first when users are
        /// assigned to it. Unprefixed statements run in the database the connection last switched
        /// to.
        /// </summary>
        private void UpdateAccessGroups ( bool bWithMessage )
        {
            string strSqlCommand;

            List<string> newAccessGroups = new List<string>();
            List<string> possiblyDeletedAccessGroups = new List<string>();
            List<string> deleteAccessGroups = new List<string>();

            try
            {
                foreach ( AccessGroup accessGroup in AccessGroupSelect.Items.OfType<AccessGroup>() )
                {
                    // A cleared name falls back to the name last read from the database, so it is
                    // never stored empty.
                    if ( string.IsNullOrEmpty( accessGroup.AccessgroupName ) )
                    {
                        accessGroup.AccessgroupName = accessGroup.oldAccessgroupName;
                    }
                    // A rename is applied to the mapping by PersClassID, and to the group table
                    // and the user cross-reference table by the old name.
                    if ( accessGroup.AccessgroupName != accessGroup.oldAccessgroupName )
                    {
                        // change outdated names
                        strSqlCommand = @"Update MMBB1_PersclassID_Xref_AccessGroup set Name=N'" + SqlLiteral( accessGroup.AccessgroupName ) +
                            @"' where PersClassID=N'" + SqlLiteral( accessGroup.PersClassID ) + @"';";
                        ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                        strSqlCommand = @"Update MMBB1_AccessGroup set Name=N'" + SqlLiteral( accessGroup.AccessgroupName ) + @"' where Name=N'" + SqlLiteral( accessGroup.oldAccessgroupName ) + @"';";
                        ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                        strSqlCommand = @"Update MMBB1_User_Xref_AccessGroup set AccessGroup_Name=N'" + SqlLiteral( accessGroup.AccessgroupName ) +
                            @"' where AccessGroup_Name=N'" + SqlLiteral( accessGroup.oldAccessgroupName ) + @"';";
                        ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    }

                    // Selected names are collected for the delete phase. Both inserts are guarded
                    // by "if not exists", so applying twice adds no duplicates, and an existing
                    // mapping for the PersClassID is left unchanged.
                    if ( accessGroup.IsSelected == true )
                    {
                        newAccessGroups.Add( accessGroup.AccessgroupName );

                        strSqlCommand = @"use [" + tbGalvenixDatabase.Text + @"]; If not exists (select Name from MMBB1_AccessGroup where Name=N'" +
                            SqlLiteral( accessGroup.AccessgroupName ) + @"') Insert into MMBB1_AccessGroup ( Name ) Values (N'" + SqlLiteral( accessGroup.AccessgroupName ) + @"');";
                        ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );

                        strSqlCommand = @"If not exists (select PersclassID from MMBB1_PersclassID_Xref_AccessGroup where PersclassID=N'" + SqlLiteral( accessGroup.PersClassID ) +
                            @"') Insert into MMBB1_PersclassID_Xref_AccessGroup ( PersClassID, Name ) Values (N'" + SqlLiteral( accessGroup.PersClassID ) + @"', N'" + SqlLiteral( accessGroup.AccessgroupName ) + @"');";
                        ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                    }
                }
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }

            // delete unselected access groups    
            try
            {
                SqlCommand sqlCommand = gDbConnection.CreateCommand();

                // A stored group becomes a deletion candidate when no selected row carries its
                // name. Example: rows A selected and B not, with the table holding A, B and C,
                // gives candidates B and C. The reader is closed before the count queries, which
                // need the connection free.
                sqlCommand.CommandText = @"Select Name from MMBB1_AccessGroup;";
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                while ( sqlResult.Read() )
                {
                    string accessGroup = sqlResult.GetString( 0 );
                    if ( newAccessGroups.Exists( x => x == accessGroup ) )
                    {
                        continue;
                    }
                    possiblyDeletedAccessGroups.Add( accessGroup );
                }
                sqlResult.Close();

                foreach ( string accessGroup in possiblyDeletedAccessGroups )
                {
                    sqlCommand.CommandText = "Select count (*) from MMBB1_User_Xref_AccessGroup where AccessGroup_Name=N'" + SqlLiteral( accessGroup ) + @"';";
                    // count(*) comes back as int. When users are assigned, the message shows the
                    // count, and Yes marks the group for deletion. No reselects the first row with
                    // that name instead, so the screen matches the table.
                    int count = (int) sqlCommand.ExecuteScalar();
                    if ( count > 0 )
                    {
                        if ( System.Windows.MessageBox.Show( string.Format(
                                Galvenix.GalvenixDbCfgResources.Msg_Confirm_User_Delete, 
                                count ),
                                Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) == MessageBoxResult.Yes )
                        {
                            // users exist, data must be deleted
                            deleteAccessGroups.Add( accessGroup );
                        }
                        else
                        {
                            // don't delete access group
                            foreach ( AccessGroup accessGroupData in AccessGroupSelect.Items.OfType<AccessGroup>() )
                            {
                                if ( accessGroupData.AccessgroupName == accessGroup )
                                {
                                    accessGroupData.IsSelected = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // access group is not selected and no users are connected 
                        deleteAccessGroups.Add( accessGroup );
                    }
                }

                // Only MMBB1_AccessGroup rows are deleted; the user and PersClassID
                // cross-references remain.
                foreach ( string accessGroup in deleteAccessGroups )
                {
                    strSqlCommand = @"Delete from MMBB1_AccessGroup where Name=N'" + SqlLiteral( accessGroup ) + @"';";
                    ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                }

                // Setting the source to null and back makes the control rebuild its rows from the
                // current objects, showing fallback names and reselected rows.
                AccessGroupSelect.ItemsSource = null;
                AccessGroupSelect.ItemsSource = gListAccessGroup;

                if ( bWithMessage )
                {
                    System.Windows.MessageBox.Show( Galvenix.GalvenixDbCfgResources.Msg_Info_AccessGroups, Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                        MessageBoxButton.OK, MessageBoxImage.Information );
                }
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
        }

        /// <summary>
        /// For a toggle, IsChecked already holds the new state when Click is raised. Declining a
        /// confirmation therefore sets it back, and a failed SetDatabaseOption restores the
        /// opposite of the requested state.
        /// </summary>
        private void btnPictureSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool bSetPictureSupport = btnPictureSupport.IsChecked == true;

                if ( bSetPictureSupport )
                {
                    if ( System.Windows.MessageBox.Show( 
                        Galvenix.GalvenixDbCfgResources.Msg_Confirm_PictureSupport_Enable,
                        Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) != MessageBoxResult.Yes )
                    {
                        btnPictureSupport.IsChecked = false;
                        return;
                    }
                }
                else
                {
                    if ( System.Windows.MessageBox.Show( 
                        Galvenix.GalvenixDbCfgResources.Msg_Confirm_PictureSupport_Disable,
                        Galvenix.GalvenixDbCfgResources.Msg_Title_Info,
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No ) != MessageBoxResult.Yes )
                    {
                        btnPictureSupport.IsChecked = true;
                        return;
                    }
                }
                if ( !SetDatabaseOption( GalvenixConstants.PictureSupport, bSetPictureSupport ) )
                {
                    btnPictureSupport.IsChecked = !bSetPictureSupport;
                }
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
        }

        /// <summary>
        /// Adds or removes one token in the comma-separated Options value of the configuration row
        /// in the current database. It returns true without writing when the value already matches
        /// the request. A change also sets DbState to NOT SYNCED with a fresh LastSyncTime and
        /// clears gbDatabaseIsSynced. Read or write errors are shown and return false.
        /// </summary>
        private bool SetDatabaseOption ( string strOption, bool bSet )
        {
            string strOptionList = "";
            string strSqlCommand;
            SqlCommand sqlCommand = gDbConnection.CreateCommand();

            try
            {
                strSqlCommand = @"Select Options from [MMBB1_Configuration];";
                sqlCommand.CommandText = strSqlCommand;
                SqlDataReader sqlResult = sqlCommand.ExecuteReader();

                // NULL, or no row at all, counts as an empty list.
                if ( ( sqlResult.Read() ) && ( !sqlResult.IsDBNull( 0 ) ) )
                {
                    strOptionList = sqlResult.GetString( 0 );
                }
                sqlResult.Close();
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
                return false;
            }

            if ( strOptionList.Contains( strOption ) )
            {
                if ( bSet )
                {
                    return true;
                }
                // The separator is removed together with the token first. Example: "A, X" without
                // X becomes "A".
                strOptionList = strOptionList.Replace( ", " + strOption, "" );
                strOptionList = strOptionList.Replace( strOption, "" );
            }
            else
            {
                if ( !bSet )
                {
                    return true;
                }
                // Appending uses ", " as the separator. Example: an empty list becomes "X", and
                // "A" becomes "A, X".
                if ( string.IsNullOrEmpty( strOptionList ) )
                {
                    strOptionList = strOption;
                }
                else
                {
                    strOptionList = strOptionList + @", " + strOption;
                }
            }
            try
            {
                DateTime utc = DateTime.UtcNow;
                string utcString = utc.ToString( "yyyy.MM.dd HH:mm:ss" );

                strSqlCommand = @"Update MMBB1_Configuration set Options=N'" + SqlLiteral( strOptionList ) + @"', DbState=N'NOT SYNCED', LastSyncTime=N'" + $"{utcString}" + @"';";

                ExecuteDatabaseCommand( strSqlCommand, gDbConnection.CreateCommand() );
                gbDatabaseIsSynced = false;

                return true;
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message, Galvenix.GalvenixDbCfgResources.Msg_Title_Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand );
            }
            return false;
        }

        /// <summary>
        /// Ends the application through the current Application object.
        /// </summary>
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Builds the connection string with SqlConnectionStringBuilder, which quotes each value as
        /// needed, and sets DataSource to server\instance. It returns true after Open succeeds, and
        /// any failure is passed on to the caller.
        /// </summary>
        private bool ConnectDatabase ( string server, string instance, string database, string user, string password )
        {
            try
            {
                SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = server + @"\" + instance,
                    InitialCatalog = database,
                    UserID = user,
                    Password = password
                };
                gDbConnection.ConnectionString = connectionStringBuilder.ConnectionString;

                gDbConnection.Open();
                return true;
            }
            catch ( Exception ex )
            {
                throw ex;
            }
        }

        /// <summary>
        /// Splits the text into single statements and runs each with its own ExecuteNonQuery on the
        /// given command, so a leading 'use' switches the database before the rest run. It returns
        /// the summed results. ExecuteNonQuery gives -1 for statements other than insert, update
        /// and delete, so "use x; create database y" returns -2. Empty and whitespace-only pieces
        /// are skipped.
        /// </summary>
        private int ExecuteDatabaseCommand ( string commandString, SqlCommand dbCommand )
        {
            dbCommand.CommandText = commandString;

            int commandResult = 0;

            foreach ( string command in SplitSqlCommands( commandString ).Where( command => ( !string.IsNullOrWhiteSpace( command ) ) ) )
            {
                dbCommand.CommandText = command;
                commandResult = commandResult + dbCommand.ExecuteNonQuery();
            }           
            return commandResult;
        }

        /// <summary>
        /// Splits SQL text at semicolons outside single-quoted literals and square-bracketed names.
        /// The semicolons are dropped, and the text after the last one becomes the final piece.
        /// </summary>
        private static List<string> SplitSqlCommands ( string commandString )
        {
            List<string> commands = new List<string>();
            StringBuilder command = new StringBuilder();
            // Holds the character that ends the current quoted part, or '\0' outside one. Double
            // quotes and comments are not tracked.
            char closingQuote = '\0';

            for ( int i = 0; i < commandString.Length; i++ )
            {
                char c = commandString[i];
                if ( closingQuote != '\0' )
                {
                    if ( c == closingQuote )
                    {
                        // A doubled closing character is an escape: both characters are kept and
                        // the quoted part continues. Example: 'it''s;x' stays one piece with ''
                        // intact, and [a]]b] stays one name.
                        if ( i + 1 < commandString.Length && commandString[i + 1] == closingQuote )
                        {
                            command.Append( c );
                            i++;
                        }
                        else
                        {
                            closingQuote = '\0';
                        }
                    }
                }
                else if ( c == '\'' )
                {
                    closingQuote = '\'';
                }
                else if ( c == '[' )
                {
                    closingQuote = ']';
                }
                else if ( c == ';' )
                {
                    // The continue skips the append below, so the semicolon is not copied.
                    commands.Add( command.ToString() );
                    command.Clear();
                    continue;
                }
                command.Append( c );
            }
            // Adds the trailing text, which is empty when the input ends with a semicolon.
            commands.Add( command.ToString() );
            return commands;
        }

        /// <summary>
        /// Doubles single quotes for use inside N'...', and null becomes empty. Example: O'Neil
        /// becomes O''Neil.
        /// </summary>
        private static string SqlLiteral ( string value )
        {
            return ( value ?? "" ).Replace( "'", "''" );
        }

        /// <summary>
        /// Wraps the name in brackets and doubles any closing bracket. Example: a]b becomes [a]]b].
        /// </summary>
        private static string SqlName ( string value )
        {
            return "[" + ( value ?? "" ).Replace( "]", "]]" ) + "]";
        }

        /// <summary>
        /// Moves the window while the left button is held over the grid.
        /// </summary>
        private void Grid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if ( e.LeftButton == MouseButtonState.Pressed )
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Closes and disposes the shared connection when the window closes; failures in either
        /// step are ignored.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if ( gDbConnection == null )
            {
                return;
            }

            try
            {
                gDbConnection.Close();
            }
            catch
            {
                // if the connection has been cleared: ignore close
            }

            try
            {
                gDbConnection.Dispose();
            }
            catch
            {
                // if the connection has been cleared ignore close
            }
        }

        /// <summary>
        /// Each eye icon swaps its own pair of hidden and visible password controls.
        /// </summary>
        private void ImageShowHidePassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowPassword( ImageShowHidePassword, tbPasswordHidden, tbPasswordVisible );
        }

        private void ImageShowHideGalvenixPassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowPassword( ImageShowHideGalvenixPassword, tbGalvenixPasswordHidden, tbGalvenixPasswordVisible );
        }

        private void ImageShowHideGalvenixConfirmPassword_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowPassword( ImageShowHideGalvenixConfirmPassword, tbGalvenixConfirmPasswordHidden, tbGalvenixConfirmPasswordVisible );
        }

        /// <summary>
        /// The two controls are brought in step only when ShowPassword swaps them, so the value has
        /// to come from whichever is currently shown.
        /// </summary>
        private string GetPasswordText ( System.Windows.Controls.PasswordBox passwordBoxHidden, System.Windows.Controls.TextBox textBoxVisible )
        {
            if ( passwordBoxHidden.Visibility == Visibility.Visible ) 
            {
                return passwordBoxHidden.Password;
            }
            return textBoxVisible.Text;
        }

        /// <summary>
        /// Enables or disables the credential inputs. The eye icons stay visible after a connect
        /// even when the inputs are disabled; they are hidden only when the inputs are disabled
        /// before any connect.
        /// </summary>
        private void EnableGalvenixDatabaseData ( bool bEnable )
        {
            tbGalvenixUsername.IsEnabled = bEnable;
            tbGalvenixPasswordHidden.IsEnabled = bEnable;
            tbGalvenixPasswordVisible.IsEnabled = bEnable;
            tbGalvenixConfirmPasswordHidden.IsEnabled = bEnable;
            tbGalvenixConfirmPasswordVisible.IsEnabled = bEnable;

            if ( bEnable || gbDatabaseConnected )
            {
                ImageShowHideGalvenixPassword.Visibility = Visibility.Visible;
                ImageShowHideGalvenixConfirmPassword.Visibility = Visibility.Visible;
            }
            else
            {
                ImageShowHideGalvenixPassword.Visibility = Visibility.Hidden;
                ImageShowHideGalvenixConfirmPassword.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Swaps which of the two controls is visible, copies the text across and puts the caret at
        /// its end. The icon source switches between the Visibility and Visibility_off resources.
        /// </summary>
        private void ShowPassword ( System.Windows.Controls.Image imageShowHide, System.Windows.Controls.PasswordBox passwordBoxHidden, System.Windows.Controls.TextBox textBoxVisible )
        {
            string strPassword = GetPasswordText ( passwordBoxHidden, textBoxVisible );
            int pos = strPassword.Length;

            if ( passwordBoxHidden.Visibility == Visibility.Visible )
            {
                imageShowHide.Source = (ImageSource) Resources[@"Visibility_off"];
                passwordBoxHidden.Visibility = Visibility.Hidden;
                textBoxVisible.Text = strPassword;
                textBoxVisible.SelectionStart = pos;
                textBoxVisible.Visibility = Visibility.Visible;
                textBoxVisible.Focus();
            }
            else
            {
                imageShowHide.Source = (ImageSource) Resources[@"Visibility"];
                textBoxVisible.Visibility = Visibility.Hidden;
                passwordBoxHidden.Password = strPassword;
                // PasswordBox has no public caret API, so reflection calls its non-public
                // Select(start, length) with the text length and zero. If the method is not found,
                // GetMethod returns null and Invoke throws.
                passwordBoxHidden.GetType().GetMethod( @"Select",
                        BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( passwordBoxHidden, new object[] { pos, 0 } );
                passwordBoxHidden.Visibility = Visibility.Visible;
                passwordBoxHidden.Focus();
            }
        }

        /// <summary>
        /// Runs on the UI thread at each poll. Once gbDatabaseIsSynced is true it returns at once,
        /// so the database is queried again only after something clears the flag. While a sync is
        /// active, the progress bar and its text are shown; otherwise both are hidden and the flag
        /// is set.
        /// </summary>
        private void ShowDbSyncActive(object sender, DoWorkEventArgs e)
        {
            if ( gbDatabaseIsSynced )
            {
                return;
            }
            if ( GalvenixDatabaseSyncActive() )
            {
                gbDatabaseIsSynced = false;

                if ( pbSyncStatus.Visibility != Visibility.Visible )
                {
                    pbSyncStatus.Visibility = Visibility.Visible;
                    tbSyncStatus.Visibility = Visibility.Visible;
                }
            }
            else
            {
                gbDatabaseIsSynced = true;
                if ( pbSyncStatus.Visibility != Visibility.Hidden )
                {
                    pbSyncStatus.Visibility = Visibility.Hidden;
                    tbSyncStatus.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Runs forever on the worker's thread, blocking in Dispatcher.Invoke every two seconds
        /// until ShowDbSyncActive has run on the UI thread. BackgroundWorker runs on a thread-pool
        /// thread, which does not keep the process alive at shutdown.
        /// </summary>
        void WorkerDbSync_DoWork(object sender, DoWorkEventArgs e)
        {
            while ( true )
            {
                //NOTE : Never play with the UI thread here...
                Thread.Sleep( 2000 );
                Dispatcher.Invoke( () => ShowDbSyncActive(sender, e) );
            }
        }

        private void WorkerDbSync_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        void WorkerDbSync_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }
    }
}
