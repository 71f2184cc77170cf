/*
 * A modal dialog that asks one question and offers a default answer. OK (or Return) closes it with
 * a true DialogResult and the caller reads Answer; Cancel (or Escape) closes it with false.
 */
using System.Windows;

namespace BrimeZo
{
    public partial class InputDialog : Window
    {
        public InputDialog(string question, string defaultAnswer = "")
        {
            InitializeComponent();
            questionText.Text = question;
            answerBox.Text = defaultAnswer;
            this.ContentRendered += (s, e) =>
            {
                answerBox.SelectAll();
                answerBox.Focus();
            };
        }

        public string Answer
        {
            get { return answerBox.Text; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
