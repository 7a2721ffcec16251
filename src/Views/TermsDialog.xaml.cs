/*
 * Modal terms dialog that records the user's choice in both Accepted and DialogResult. In
 * review-only mode it hides the decline path and turns Accept into a Close button.
 */
using System.Windows;
using System.Windows.Input;

namespace PridaNix.Views
{
    public partial class TermsDialog : Window
    {
        public bool Accepted { get; private set; }

        public TermsDialog() : this(reviewOnly: false)
        {
        }

        public TermsDialog(bool reviewOnly)
        {
            InitializeComponent();
            if (reviewOnly)
            {
                tbAcceptIntro.Visibility = Visibility.Collapsed;
                tbReviewIntro.Visibility = Visibility.Visible;
                btnDecline.Visibility = Visibility.Collapsed;
                btnAccept.Content = "Close";
                // IsCancel lets the Escape key activate this button too.
                btnAccept.IsCancel = true;
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            DialogResult = true;
            Close();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left mouse button is not down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
