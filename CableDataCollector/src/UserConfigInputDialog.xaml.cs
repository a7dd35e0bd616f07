/*
 * Shows a modal prompt for one new option value, checks it against the chosen input type and
 * appends it to a list the caller passed in. The constructor keeps references to the caller's two
 * lists and sets up the prompt text and unit label. Pressing Add normalises the entry, rejects it
 * if originalConfigValues already holds it with the unit appended, then validates it by type. A
 * valid entry goes into addedConfigValues and the dialog closes with DialogResult true, so the
 * caller reads the new value from its own list; Cancel closes with false and adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace CableDataCollector
{
    /// <summary>
    /// Interaction logic for UserConfigInputDialog.xaml
    /// </summary>
    public partial class UserConfigInputDialog : Window
    {
        /// <summary>
        /// fieldType is used only in the prompt text; fieldUnit is appended to every stored value
        /// except comma-separated lists.
        /// </summary>
        string fieldType;
        string fieldUnit;

        /// <summary>
        /// Both lists are the caller's own instances, so adding here changes the caller's list
        /// directly; duplicates are looked for only in originalConfigValues.
        /// </summary>
        List<string> addedConfigValues;
        List<string> originalConfigValues;

        Constants.UserConfigInputType inputType;
 

        public UserConfigInputDialog(List<string> collection,  List<string> originalCollection, string field, string format, string unit, Constants.UserConfigInputType input)
        {
            InitializeComponent();
            
            addedConfigValues = collection;
            originalConfigValues = originalCollection;
            fieldType = field;
            inputType = input;
            fieldUnit = unit;

            txtMessage.Text = "Please enter a " + fieldType + " to add to the list";

            // A null unit hides the label; in the concatenations below a null fieldUnit acts as an
            // empty string, so values are then stored bare.
            if (unit != null)
            {
                txtUnit.Text = unit;
            }
            else
            {
                txtUnit.Visibility = Visibility.Collapsed;
            }

            // The format text is appended straight after the prompt with no separator, and
            // wrapping is switched on so the longer message fits.
            if (format != null)
            {
                txtMessage.Text += format;
                txtMessage.TextWrapping = TextWrapping.Wrap;

            }

            txtboxUserInput.Focus();

        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            bool error = false;
            string testValue = "";
            float floatValue = 0;

            // Parsed with the current culture and rounded to one decimal, so "12.34" becomes
            // "12.3" and "3" becomes "3.0"; with unit "m" the duplicate check looks for "12.3m". A
            // non-numeric entry leaves testValue empty and is rejected in the switch.
            if (inputType == Constants.UserConfigInputType.Numeric && IsNumeric(txtboxUserInput.Text))
            {
                floatValue = float.Parse(txtboxUserInput.Text);
                testValue = floatValue.ToString("F1");              

            }
            else if (inputType == Constants.UserConfigInputType.CommaSeperatedList)
            {
                // Normalised here, and stored so below, so the same list is found.
                testValue = txtboxUserInput.Text.Trim(',').Replace(" ", string.Empty);
            }
            else
            {
                testValue = txtboxUserInput.Text;
            }

            // Matching is exact and case-sensitive, so "Cable" and "cable" count as different
            // values.
            if (originalConfigValues.Contains(testValue + fieldUnit) == false)
            {
                switch (inputType)
                {

                    // NoType takes any text as typed, even an empty box, with no validation.
                    case (Constants.UserConfigInputType.NoType):
                        addedConfigValues.Add(txtboxUserInput.Text + fieldUnit);
                        
                        break;

                    case (Constants.UserConfigInputType.Numeric):

                        if (IsNumeric(txtboxUserInput.Text) == true)
                        {
                            addedConfigValues.Add(floatValue.ToString("F1") + fieldUnit);
                        }
                        else
                        {
                            error = true;
                        }
                        break;

                    case (Constants.UserConfigInputType.Text):

                       if (IsText(txtboxUserInput.Text) == true)
                        {
                            addedConfigValues.Add(txtboxUserInput.Text + fieldUnit);
                        }
                        else
                        {
                            error = true;
                        }
                        
                        break;

                    case (Constants.UserConfigInputType.CommaSeperatedList):
                        // testValue has its outer commas and all spaces removed, so " A, B ,C," is
                        // stored as "A,B,C". No unit is appended to a list.
                        if (IsCommaSeperatedList(testValue) == true)
                        {
                            addedConfigValues.Add(testValue);
                            
                        }
                        else
                        {
                            error = true;
                        }
                        break;
                    // An input type not handled here adds nothing but leaves error false, so the
                    // dialog still closes with DialogResult true.
                    default:
                       
                        break;
                }

                if (error == false)
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // The dialog stays open with the entry kept, so it can be corrected and Add
                    // pressed again.
                    Utils.ShowError("Entered value did not conform to expected format or contained invalid characters.\nPlease review and correct.");
                }
            }
            else
            {
                txtboxUserInput.Text = "";
                Utils.ShowError("Sorry, this value already exists in the options.");
            
            }            
        }

        private bool IsNumeric(string value)
        {
            float test = 0;
            // TryParse follows the current culture's number format, so which decimal separator is
            // accepted depends on the culture.
            return float.TryParse(value, out test);
        }

        /// <summary>
        /// Letters of any script pass at once; any other character fails if it is a space or in the
        /// platform's invalid file name or path sets, so "Cable A" fails and "Cable-A" passes. An
        /// empty string returns true.
        /// </summary>
        private bool IsText(string value)
        {
            string invalidCharacters = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars()) + " ";

            foreach (char c in value)
            {
                if (!char.IsLetter(c))
                {
                    if (invalidCharacters.Contains(c))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Needs exactly three distinct entries free of invalid file name and path characters.
        /// Empty entries from doubled commas are dropped by the split, so "A,,B,C" counts as three,
        /// while "A,B" and "A,B,A" fail. Distinct is case-sensitive, so "A,a,B" passes.
        /// </summary>
        private bool IsCommaSeperatedList(string value)
        {

            string invalidCharacters = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

            string[] splitString = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in splitString)
            {
                foreach (char c in s)
                {
                    if (invalidCharacters.Contains(c))
                    {
                        return false;
                    }
                }

            }


            // We are using a 3 feeder config - should be 3 elements in list
            if (splitString.Length != 3) {

                return false;
            }

            // Also need to check there are no duplicate names.
            string[] withoutdups = splitString.Distinct().ToArray();
            if (withoutdups.Length != 3)    // The Distinct() method removed any duplicates entries from list
            {
                return false;
            }

            return true;
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
