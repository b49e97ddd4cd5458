using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace NordaVio.Applications.JobMap.JobMapCommands
{
    /// <summary>
    /// Interaction logic for UserKrlView.xaml
    /// </summary>
    public partial class UserKrlView : Window
    {
        UserKrlCmd m_ParCmd;
        string m_OldKrlSrc;
        Dictionary<string, string> m_templatesDic;
        bool m_ChangesFinished;

        public UserKrlView()
        {
            this.InitializeComponent();
        }

        public UserKrlView(UserKrlCmd parCmd)
            : this()
        {
            m_ParCmd = parCmd;
            m_OldKrlSrc = m_ParCmd.KrlSrc;
            this.Loaded += ParCmdBaseView_Loaded;
        }

        void ParCmdBaseView_Loaded(object sender, RoutedEventArgs e)
        {
            using (this.Dispatcher.DisableProcessing())
            {
                // Bindungssource einsetzen.
                this.DataContext = m_ParCmd;
            }

            InitializeComboboxTemplates();
        }

        private void InitializeComboboxTemplates()
        {
            cmbTemplates.Items.Clear();
            m_templatesDic = new Dictionary<string, string>();
            
            string krlTemplateFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            krlTemplateFolder = System.IO.Path.Combine(krlTemplateFolder, @"LANDALIA\LANDALIA Sim 3.1\My Templates\UserKrlTemplates");

            if (!Directory.Exists(krlTemplateFolder))
            {
                Directory.CreateDirectory(krlTemplateFolder);
            }

            foreach (string file in Directory.EnumerateFiles(krlTemplateFolder))
            {
                string fileName = System.IO.Path.GetFileName(file);
                string templateContent = File.ReadAllText(file);

                cmbTemplates.Items.Add(fileName);
                m_templatesDic.Add(fileName, templateContent);
            }            
        }

        protected override void OnClosed(EventArgs e)
        {
            if (!m_ChangesFinished && m_ParCmd != null)
            {
                CancelChanges();
            }
            base.OnClosed(e);
            m_ParCmd = null;
        }


        // wird beim Beenden des dialogs aufgerufen.
        void SaveChanges()
        {
            // "Änderunge werden definitiv gemacht." Speicherung und UI-refresh für Animationen.
            m_ChangesFinished = true;
            m_ParCmd.EditingMode = false;

            m_ParCmd.MultipleParametersChangeStart();

            // Änderungen von KrlSrc müssen in Krl gültig sein.
            // Damit sie einzeln wegen InRobotUpdate gezählt werden, müssen der Setter
            // explizit aufgerufen werden.
            m_ParCmd.SetParameterValueByName("KrlSrc", m_ParCmd.GetParameterValueByName("KrlSrc"));

            // ganze in Roboter gespeicherte Datei mit Programmzeilen nach neuen Variablen durchsuchen und im Bedarfsfall die Programmzeilen mit Variablendefinitionen ergänzen.
            m_ParCmd.UpdateParameterVariablesInRobot();

            m_ParCmd.MultipleParametersChangeEnd(true);
        }


        // Wird durch cmdCancel_Click und beim Schließen ohne OK/Abbrechen aufgerufen.
        public void CancelChanges()
        {
            // "Änderungen werden definitiv gelöscht." Löschung und UI-refresh für Animationen.
            m_ChangesFinished = true;
            m_ParCmd.EditingMode = false;

            m_ParCmd.MultipleParametersChangeStart();
            m_ParCmd.SetParameterValueByName("KrlSrc", m_OldKrlSrc);
            m_ParCmd.MultipleParametersChangeEnd(true);
        }


        private void cmdCancel_Click(object sender, RoutedEventArgs e)
        {
            // ACHTUNG: CancelChanges() muss vor Close() geschehen, da sonst die Änderungen
            // vom KRL Editor in der Animation noch nicht zurückgesetzt werden sind.
            CancelChanges();

            this.Close();
        }

        private void cmdOk_Click(object sender, RoutedEventArgs e)
        {
            // ACHTUNG: SaveChanges() muss vor Close() geschehen, da sonst die Änderungen
            // vom KRL Editor in der Animation nicht mehr gültig sind.
            SaveChanges();

            this.Close();
        }

        private void cmbTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                string templateName = (string)e.AddedItems[0];
                if (m_templatesDic.ContainsKey(templateName))
                {
                    string content = m_templatesDic[templateName];

                    // Änderungen von KrlSrc müssen in Krl gültig sein.
                    // Damit sie einzeln wegen InRobotUpdate gezählt werden, müssen der Setter
                    // explizit aufgerufen werden.
                    m_ParCmd.SetParameterValueByName("KrlSrc", content);
                }
            }            
        }
    }
}
