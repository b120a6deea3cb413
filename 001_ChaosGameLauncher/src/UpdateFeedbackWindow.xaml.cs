/*
 * Collects why the user is unhappy with the update, as one of five radio choices with free text
 * for two of them. The choice is serialized to JSON together with the area given at construction.
 * The JSON is posted, and then the window closes with a true dialog result.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using System.IO;

namespace Chaos.GameLauncher
{
    [DataContractAttribute()]
    class UpdateFeedbackInfo
    {
        [DataMemberAttribute()]
        internal string area;
        [DataMemberAttribute()]
        internal int problem_id;
        [DataMemberAttribute()]
        internal string other_info;
    }

    public partial class UpdateFeedbackWindow : Window
    {
        public UpdateFeedbackWindow(string area)
        {
            // The area is stored before InitializeComponent runs and is sent as the feedback's
            // area on submit.
            this.m_area = area;
            this.InitializeComponent();
        }

        private void onSubmitButtonClick(object sender, RoutedEventArgs e)
        {
            UpdateFeedbackInfo update_feedback_info = new UpdateFeedbackInfo();
            update_feedback_info.area = m_area;
            // The first checked button wins and maps to code 100, 101, 102, 200 or 400. If none is
            // checked, problem_id stays 0 and other_info stays null.
            if(m_later_radio_button.IsChecked == true)
            {
                update_feedback_info.problem_id = 100;
                update_feedback_info.other_info = "";
            }
            else if (m_too_big_radio_button.IsChecked == true)
            {
                update_feedback_info.problem_id = 101;
                update_feedback_info.other_info = "";
            }
            else if (m_too_slow_radio_button.IsChecked == true)
            {
                update_feedback_info.problem_id = 102;
                update_feedback_info.other_info = "";
            }
            else if(m_meet_error_radio_button.IsChecked == true)
            {
                update_feedback_info.problem_id = 200;
                update_feedback_info.other_info = m_meet_error_text_box.Text;
            }
            else if(m_other_radio_button.IsChecked == true)
            {
                update_feedback_info.problem_id = 400;
                update_feedback_info.other_info = m_other_text_box.Text;
            }

            // The serializer writes the fields area, problem_id and other_info into the stream,
            // which is passed to the post along with a timeout argument of 3000.
            MemoryStream ms = new MemoryStream();
            new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(UpdateFeedbackInfo)).WriteObject(ms, update_feedback_info);
            UtilityService.HttpPostWithJsonContent("https://cb.feedback.example/c/download_fb/launcher", ms, 3000);

            this.DialogResult = true;
            this.Close();
        }

        private void onWindowClosing(object sender, EventArgs e)
        {
        }

        private string m_area = "";
    }
}
