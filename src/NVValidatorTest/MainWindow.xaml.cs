/*
 * Runs a WPF test window for a note validator: each button checks that the port is open, logs the
 * command name and makes one call on the ICashValidator created in the constructor. Device events
 * are routed to handlers that only write log lines, except EscrowBill, which also stacks the note
 * while receiving is on. The _needStackBill flag ties StartReceive, Disable and the EscrowBill
 * handler together. Every log line goes through PrintInfo, which marshals onto the UI thread, so
 * device callbacks and button clicks share one text box. The Denominations list sets the order in
 * which combo boxes, routing checkboxes and count text boxes are paired with note values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Interfaces.CashValidator;
using NVValidatorTest.Objects;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using NVValidatorTest.Validator.Events;
using Garvifen.Terminal.Devices.Validators.CashValidator.ITL;

namespace NVValidatorTest
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Properties
        /// <summary>
        /// Проверка возможности отправлять команды
        /// </summary>
        private bool AllowSendCommand => _nVValidator != null && _nVValidator.IsOpen;

        /// <summary>
        /// Показывать ответы команд
        /// </summary>
        private bool NeedPrintPackets => ShowPackets.IsChecked == true;

        /// <summary>
        /// Все допустимые номиналы
        /// </summary>
        public readonly List<int> Denominations = new List<int> { 10, 20, 50, 100, 200, 500, 1000 };        
        #endregion
        /// <summary>
        /// Интерфейс проверки купюр
        /// </summary>
        private ICashValidator _nVValidator;
        /// <summary>
        /// Set by StartReceive and cleared by Disable or by StartReceive again; while true, each
        /// EscrowBill event is answered with StackBill.
        /// </summary>
        private bool _needStackBill = false;

        /// <summary>
        /// Holds the PrintText delegate bound to PrintPackets, which is handed to the validator in
        /// the constructor.
        /// </summary>
        private PrintText print;
        /// <summary>
        /// InitializeComponent must run first, because InitializeUiComonets reads the named
        /// controls it creates; the validator object is built here but stays closed until
        /// SearchButton opens it.
        /// </summary>
        public MainWindow()
        {
            
            InitializeComponent();
            InitializeUiComonets();
            print = PrintPackets;
            _nVValidator = new NVValidator(print);
        }

        private void InitializeUiComonets()
        {
            // The chained assignment gives all three combo boxes the same Denominations list, so
            // SelectedValue is a boxed int taken straight from that list.
            GetNoteAmount_Denom.ItemsSource = SetRouting_Denom.ItemsSource = GetRouting_Denom.ItemsSource = Denominations;
            // Index 0 preselects the first note value, 10, so the note-amount and routing commands
            // have a value before the user picks one.
            SetRouting_Denom.SelectedIndex = GetRouting_Denom.SelectedIndex = GetNoteAmount_Denom.SelectedIndex = 0;
            // Starts the set-routing radio as checked, so SetRouting_Click gets true as its
            // destination unless the user changes it.
            SetRouting_Set.IsChecked = true;
        }
        #region Validator Buttons
        /// <summary>
        /// Toggles the connection: if the port is open it closes it and returns; otherwise it opens
        /// the port named in ComPort and prints the device details. A failed open, or any exception
        /// on either path, falls through to the failure message at the end.
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_nVValidator.IsOpen)
                {
                    // Handlers are detached before Close; without this, the next connect would
                    // attach a second copy of each handler and every event would be logged twice.
                    UnsubscribeEvents();
                    _nVValidator.Close();
                    SearchButton.Content = "З'єднатися";
                    return;
                }
                else
                {
                    // PortName must be set before Open, since Open is what uses it.
                    _nVValidator.PortName = ComPort.Text;
                    _nVValidator.Open();
                    // Open can return without throwing and still leave the port closed, so IsOpen
                    // is checked again before subscribing.
                    if (_nVValidator.IsOpen)
                    {
                        SubscribeEvents();
                        PrintInfo("PartNumber: " + _nVValidator.PartNumber);
                        PrintInfo("Серийний номер: " + _nVValidator.SerialNumber);
                        PrintInfo($"Статус: {_nVValidator.CurrentState}");
                        SearchButton.Content = "Роз'єднатися";
                        return;
                    }
                }
            }
            catch
            {

            }
            // Reached when Open leaves the port closed or when any call above throws, including a
            // throw while disconnecting.
            PrintInfo("Не вдалося підключитися до " + _nVValidator.PortName);
        }
        #region Events
        /// <summary>
        /// Attaches a handler to each validator event; UnsubscribeEvents detaches exactly the same
        /// set, so the two lists must be changed together.
        /// </summary>
        private void SubscribeEvents()
        {
            if (_nVValidator == null) return;
            _nVValidator.AcceptingBill += _nVValidator_AcceptingBill;
            _nVValidator.BillJammed += _nVValidator_BillJammed;
            _nVValidator.BillReturned += _nVValidator_BillReturned;
            _nVValidator.BillStacked += _nVValidator_BillStacked;
            _nVValidator.Busy += _nVValidator_Busy;
            _nVValidator.CassetteFull += _nVValidator_CassetteFull;
            _nVValidator.CassetteRemoved += _nVValidator_CassetteRemoved;
            _nVValidator.Cheated += _nVValidator_Cheated;
            _nVValidator.Disabled += _nVValidator_Disabled;
            _nVValidator.EscrowBill += _nVValidator_EscrowBill;
            _nVValidator.Failure += _nVValidator_Failure;
            _nVValidator.HoldingBill += _nVValidator_HoldingBill;
            _nVValidator.Idling += _nVValidator_Idling;
            _nVValidator.Initializing += _nVValidator_Initializing;
            _nVValidator.Pause += _nVValidator_Pause;
            _nVValidator.PowerUp += _nVValidator_PowerUp;
            _nVValidator.RejectingBill += _nVValidator_RejectingBill;
            _nVValidator.ReturningBill += _nVValidator_ReturningBill;
            _nVValidator.StackingBill += _nVValidator_StackingBill;
            _nVValidator.BillDispensed += _nVValidator_BillDispensed;
            _nVValidator.BillDispensing += _nVValidator_BillDispensing;
            _nVValidator.Emptying += _nVValidator_Emptying;
            _nVValidator.Emptied += _nVValidator_Emptied;
            _nVValidator.SmartEmptying += _nVValidator_SmartEmptying;
            _nVValidator.SmartEmptied += _nVValidator_SmartEmptied;
            _nVValidator.Floated += _nVValidator_Floated;
            _nVValidator.Floating += _nVValidator_Floating;
            _nVValidator.IncompletePayout += _nVValidator_IncompletePayout;
            _nVValidator.IncompleteFloat += _nVValidator_IncompleteFloat;
        }

        /// <summary>
        /// Mirror of SubscribeEvents; any handler added there must also be removed here, or it
        /// stays attached after disconnect.
        /// </summary>
        private void UnsubscribeEvents()
        {
            if (_nVValidator == null) return;
            _nVValidator.AcceptingBill -= _nVValidator_AcceptingBill;
            _nVValidator.BillJammed -= _nVValidator_BillJammed;
            _nVValidator.BillReturned -= _nVValidator_BillReturned;
            _nVValidator.BillStacked -= _nVValidator_BillStacked;
            _nVValidator.Busy -= _nVValidator_Busy;
            _nVValidator.CassetteFull -= _nVValidator_CassetteFull;
            _nVValidator.CassetteRemoved -= _nVValidator_CassetteRemoved;
            _nVValidator.Cheated -= _nVValidator_Cheated;
            _nVValidator.Disabled -= _nVValidator_Disabled;
            _nVValidator.EscrowBill -= _nVValidator_EscrowBill;
            _nVValidator.Failure -= _nVValidator_Failure;
            _nVValidator.HoldingBill -= _nVValidator_HoldingBill;
            _nVValidator.Idling -= _nVValidator_Idling;
            _nVValidator.Initializing -= _nVValidator_Initializing;
            _nVValidator.Pause -= _nVValidator_Pause;
            _nVValidator.PowerUp -= _nVValidator_PowerUp;
            _nVValidator.RejectingBill -= _nVValidator_RejectingBill;
            _nVValidator.ReturningBill -= _nVValidator_ReturningBill;
            _nVValidator.StackingBill -= _nVValidator_StackingBill;
            _nVValidator.BillDispensed -= _nVValidator_BillDispensed;
            _nVValidator.BillDispensing -= _nVValidator_BillDispensing;
            _nVValidator.Emptying -= _nVValidator_Emptying;
            _nVValidator.Emptied -= _nVValidator_Emptied;
            _nVValidator.SmartEmptying -= _nVValidator_SmartEmptying;
            _nVValidator.SmartEmptied -= _nVValidator_SmartEmptied;
            _nVValidator.Floated -= _nVValidator_Floated;
            _nVValidator.Floating -= _nVValidator_Floating;
            _nVValidator.IncompletePayout -= _nVValidator_IncompletePayout;
            _nVValidator.IncompleteFloat -= _nVValidator_IncompleteFloat;
        }

        /// <summary>
        /// Logs one line per entry in e.Incompletes, giving the requested and dispensed values with
        /// their currency.
        /// </summary>
        private void _nVValidator_IncompleteFloat(object sender, IncompleteEventArgs e)
        {
            PrintInfo("IncompleteFloat Event ");
            foreach (IncompletePayout payout in e.Incompletes)
            {
                PrintInfo($"Requested: {payout.ValueRequested} {payout.Currency}, Dispensed: {payout.ValueDispensed} {payout.Currency} ");
            }
        }

        private void _nVValidator_IncompletePayout(object sender, IncompleteEventArgs e)
        {
            PrintInfo("Incomplete Payout Event ");
            foreach (IncompletePayout payout in e.Incompletes)
            {
                PrintInfo($"Requested: {payout.ValueRequested} {payout.Currency}, Dispensed: {payout.ValueDispensed} {payout.Currency} ");
            }
        }

        /// <summary>
        /// This handler and the other DispensingBillEventArgs handlers print only the first entry
        /// of e.Bills, even when the event carries several.
        /// </summary>
        private void _nVValidator_Floating(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"Floating Event {bill.UlDenomination} {bill.ValidatorCurrency}");
        }

        private void _nVValidator_Floated(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"Floated Event {bill.UlDenomination} {bill.ValidatorCurrency}");
        }

        /// <summary>
        /// After logging the first bill, it also asks the device for cashbox payout data and prints
        /// one line per denomination; exceptions from that query are dropped.
        /// </summary>
        private void _nVValidator_SmartEmptied(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"SmartEmptied Event {bill.UlDenomination} {bill.ValidatorCurrency}");
            try
            {
                var operData = _nVValidator.CashboxPayoutOperationData();
                foreach (BillsInfo info in operData)
                {
                    PrintInfo($"{info.Denomination} {info.Currency.CurrencyShortName} - {info.BillsCount}");
                }
            }
            catch { }
            
        }

        private void _nVValidator_SmartEmptying(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"SmartEmptying Event {bill.UlDenomination} {bill.ValidatorCurrency}");
        }

        private void _nVValidator_Emptied(object sender, EventArgs e)
        {
            PrintInfo("Emptied");
        }

        private void _nVValidator_Emptying(object sender, EventArgs e)
        {
            PrintInfo("Emptying");
        }

        private void _nVValidator_BillDispensing(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"Dispensing Event {bill.UlDenomination} {bill.ValidatorCurrency}");
        }

        private void _nVValidator_BillDispensed(object sender, DispensingBillEventArgs e)
        {
            var bill = e.Bills.FirstOrDefault();
            PrintInfo($"Dispensed Event {bill.UlDenomination} {bill.ValidatorCurrency}");
        }

        private void _nVValidator_StackingBill(object sender, EventArgs e)
        {
            PrintInfo("StackingBill");
        }

        private void _nVValidator_ReturningBill(object sender, EventArgs e)
        {
            PrintInfo("ReturningBill");
        }

        private void _nVValidator_RejectingBill(object sender, RejectingBillEventArgs e)
        {
            PrintInfo("RejectingBill");
        }

        private void _nVValidator_PowerUp(object sender, PowerUpEventArgs e)
        {
            PrintInfo("PowerUp");
        }

        private void _nVValidator_Pause(object sender, EventArgs e)
        {
            PrintInfo($"Validator_Pause");
        }

        private void _nVValidator_Initializing(object sender, EventArgs e)
        {
            PrintInfo("Initializing");
        }

        private void _nVValidator_Idling(object sender, EventArgs e)
        {
            PrintInfo("Idling");
        }

        private void _nVValidator_HoldingBill(object sender, EventArgs e)
        {
            PrintInfo("HoldingBill");
        }

        private void _nVValidator_Failure(object sender, FailureEventArgs e)
        {
            PrintInfo("Failure");
        }

        /// <summary>
        /// Logs the escrowed note's value and currency. While receiving is on it calls StackBill
        /// from inside the event, so the note goes straight on without a button press.
        /// </summary>
        private void _nVValidator_EscrowBill(object sender, EscrowBillEventArgs e)
        {
            PrintInfo($"EscrowBill ({e.Denomination} {e.ValidatorCurrency})");
            if (_needStackBill)
            {
                _nVValidator.StackBill();
            }
        }

        private void _nVValidator_Disabled(object sender, EventArgs e)
        {
            PrintInfo("Disabled");
        }

        private void _nVValidator_Cheated(object sender, EventArgs e)
        {
            PrintInfo("Cheated");
        }

        private void _nVValidator_CassetteRemoved(object sender, EventArgs e)
        {
            PrintInfo("CassetteRemoved");
        }

        private void _nVValidator_CassetteFull(object sender, EventArgs e)
        {
            PrintInfo("CassetteFull");
        }

        private void _nVValidator_Busy(object sender, BusyEventArgs e)
        {
            PrintInfo("Busy");
        }

        private void _nVValidator_BillStacked(object sender, BillStackedEventArgs e)
        {
            PrintInfo($"BillStacked ({e.Denomination} {e.ValidatorCurrency})");
        }

        private void _nVValidator_BillReturned(object sender, EventArgs e)
        {
            PrintInfo("BillReturned");
        }

        private void _nVValidator_BillJammed(object sender, BillJammedEventArgs e)
        {
            PrintInfo("BillJammed");
        }

        private void _nVValidator_AcceptingBill(object sender, EventArgs e)
        {
            PrintInfo("AcceptingBill");
        }
        #endregion
        /// <summary>
        /// Handed to the validator as its packet printer; text reaches the log only while
        /// ShowPackets is checked, and newLn is not forwarded, so each packet line ends with a
        /// newline.
        /// </summary>
        private void PrintPackets(string text, bool newLn = true)
        {
            Dispatcher.Invoke(() =>
            {
                // The checkbox is read inside the dispatcher callback, because WPF controls may be
                // touched only on the UI thread.
                if(NeedPrintPackets) PrintInfo(text);
            });
        }

        /// <summary>
        /// Appends text to the log and optionally scrolls to the end; the optional newline lets a
        /// command label share a line with the text printed after it.
        /// </summary>
        private void PrintInfo(string text, bool newLn = true)
        {
            // Dispatcher.Invoke is synchronous: a caller on the device thread waits until the UI
            // thread has appended the text, and a UI-thread caller runs the lambda directly.
            Dispatcher.Invoke(() =>
            {
                InfoText.Text += text + (newLn ? "\n" : string.Empty);
                if (ScrollToEnd.IsChecked == true) ScrollLog.ScrollToBottom();
            });
        }

        private void PrintError(Exception exc)
        {
            // A ValidatorException tells what went wrong through its status code alone.
            PrintInfo("Error: " + ((exc as ValidatorException)?.ValidatorStatusCode.ToString() ?? exc.Message));
        }

        /// <summary>
        /// Preview-input filter for numeric text boxes: the pattern matches any non-digit, and
        /// Handled = true drops that keystroke, so "5" is typed but "-" or "a" is not.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Prints the stored count for each note value and their total value; any exception is
        /// shown through PrintError.
        /// </summary>
        private void GetAllLevelsNote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                // Passing !NeedPrintPackets leaves out the newline while packets are shown, so the
                // first packet text follows the command label on the same line; the other buttons
                // use the same pattern.
                PrintInfo("GetAllLevelsNote",!NeedPrintPackets);
                Dictionary<int, int> result = _nVValidator.GetAllLevelsNote();
                int total = 0;
                foreach (KeyValuePair<int, int> value in result)
                {
                    PrintInfo($"{value.Key} UAH - {value.Value} шт."); 
                    // Total is value times count summed over entries, e.g. {10: 3, 100: 2} gives
                    // 30 + 200 = 230.
                    total += value.Key * value.Value;
                }
                PrintInfo($"Total: {total} UAH.");
            }
            catch (Exception exc) { PrintError(exc); }
        }

        /// <summary>
        /// Queries the stored count of the selected note value in UAH and prints it.
        /// </summary>
        private void GetNoteAmount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("GetNoteAmount", !NeedPrintPackets);
                // The "as int?" cast yields null when nothing is selected, and that null is caught
                // by the check below.
                var value = GetNoteAmount_Denom.SelectedValue as int?;
                // Zero and negative values are also refused before any call is made.
                if (value == null || value < 1) return;
                int result = _nVValidator.GetNoteAmount((int)value, ValidatorCurrency.UAH);
                PrintInfo($"{value} UAH - {result} шт.");

            }
            catch { }
        }

        private void Hold_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Hold ", !NeedPrintPackets);
                _nVValidator.HoldBill();
            }
            catch { }
        }

        private void Stack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Stack ", !NeedPrintPackets);
                _nVValidator.StackBill();
            }
            catch { }
        }

        private void Enable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Enable ", !NeedPrintPackets);
                _nVValidator.Enable(false);
            }
            catch { }
        }

        private void EmptyAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("EmptyAll ", !NeedPrintPackets);
                _nVValidator.EmptyAll();
            }
            catch { }
        }

        private void ReturnBill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("ReturnBill ", !NeedPrintPackets);
                _nVValidator.ReturnBill();
            }
            catch { }
        }

        /// <summary>
        /// Stops note acceptance and clears _needStackBill, so escrowed notes are no longer stacked
        /// automatically.
        /// </summary>
        private void Disable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Disable ", !NeedPrintPackets);
                _nVValidator.Disable();
                _needStackBill = false;
            }
            catch { }
        }

        private void EnablePayoutDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("EnablePayoutDevice ", !NeedPrintPackets);
                _nVValidator.EnablePayout();
            }
            catch { }
        }

        private void DisablePayoutDevice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("DisablePayoutDevice ", !NeedPrintPackets);
                _nVValidator.DisablePayout();
            }
            catch { }
        }

        /// <summary>
        /// Reads where the selected note value is routed; the printed label treats true as payout
        /// and false as cashbox.
        /// </summary>
        private void GetRouting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("GetRouting ", !NeedPrintPackets);
                var value = GetRouting_Denom.SelectedValue as int?;
                if (value == null) return;
                bool isPoutout = _nVValidator.GetRouting((int)value, ValidatorCurrency.UAH);
                PrintInfo($"{value} UAH - {(isPoutout ? "in payout" : "in cashbox")} ");

            }
            catch { }
        }

        /// <summary>
        /// Sends the selected note value's route to the device, then mirrors it on the matching
        /// RouteSettings checkbox so StartReceive will not undo it.
        /// </summary>
        private void SetRouting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("SetRouting ", !NeedPrintPackets);
                var value = SetRouting_Denom.SelectedValue as int?;
                // IsChecked is a bool?, so a null state from the radio stops the command before
                // anything is sent.
                var dest = SetRouting_Set.IsChecked;
                if (value == null || dest == null) return;
                _nVValidator.SetRouting((int)value, (bool)dest, ValidatorCurrency.UAH);
                // The checkbox is found by the note value's position in Denominations, e.g. 100 is
                // at index 3, so the fourth CheckBox in RouteSettings is updated.
                RouteSettings.Children.OfType<CheckBox>().ToList()[Denominations.IndexOf((int)value)].IsChecked = dest;

            }
            catch { }
        }

        private void DispayOn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("DispayOn ", !NeedPrintPackets);
                _nVValidator.DisplayOn();
            }
            catch { }
        }

        private void DispayOff_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("DispayOff ", !NeedPrintPackets);
                _nVValidator.DisplayOff();
            }
            catch { }
        }

        /// <summary>
        /// Pays out the amount typed in PayoutAmountSum in UAH, with the partial-payout option from
        /// PayoutOption; the error code returned in isValid is printed if it is not NoError.
        /// </summary>
        private void PayoutAmount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("PayoutAmount ", !NeedPrintPackets);
                // The result of TryParse is ignored; on bad input value stays 0, and the check
                // below treats that like an entered zero.
                int.TryParse(PayoutAmountSum.Text, out var value);
                bool acceptPartialPayout = PayoutOption.IsChecked == true;
                if (value == 0) return;

                // The bezel is configured before every payout request; PayoutByDenomination uses
                // the same arguments and StartReceive uses a different set.
                _nVValidator.ConfigureBezel(0, 255, 0, false);
                _nVValidator.PayoutAmount(value, out PayoutAmountErrorCode isValid, acceptPartialPayout, ValidatorCurrency.UAH);
                // Anything other than NoError is printed as the reason the device refused the payout.
                if (isValid != PayoutAmountErrorCode.NoError)
                {
                    PrintInfo($"Cannot payout: {isValid}");
                }
            }
            catch (Exception exc) { PrintError(exc); }
        }

        /// <summary>
        /// Builds a value-to-count map from the DenomSettings text boxes and asks the device to pay
        /// out exactly that mix in UAH.
        /// </summary>
        private void PayoutByDenomination_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                bool acceptPartialPayout = PayoutByDenominationOption.IsChecked == true;
                // Text boxes are paired with Denominations by position, so their order in the
                // panel must match the list order.
                var values = DenomSettings.Children.OfType<TextBox>().ToList();
                var dict = new Dictionary<int, int>();
                var index = 0;
                foreach (int deno in Denominations)
                {
                    // Only counts from 1 to 254 are kept; empty, zero or non-numeric boxes are
                    // skipped, e.g. "2", "", "0", "1" for 10, 20, 50, 100 gives {10: 2, 100: 1}.
                    if (int.TryParse(values[index].Text, out int numb) && numb > 0 && numb < 255)
                    {
                        dict.Add(deno, numb);
                    }
                    index++;
                }
                // With no valid counts nothing is logged or sent.
                if (dict.Count == 0) return;
                PrintInfo("PayoutByDenomination ", !NeedPrintPackets);
                _nVValidator.ConfigureBezel(0, 255, 0, false);
                _nVValidator.PayoutByDenomination(dict, out PayoutAmountErrorCode isValid, acceptPartialPayout, ValidatorCurrency.UAH);
                if (isValid != PayoutAmountErrorCode.NoError)
                {
                    PrintInfo($"Cannot payout: {isValid}");
                }
                
            }
            catch (Exception exc) { PrintError(exc); }
        }

        /// <summary>
        /// Clears only the displayed log; device state and flags are not touched.
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            InfoText.Text = string.Empty;
        }

        /// <summary>
        /// Prints the dataset version returned by the device.
        /// </summary>
        private void GetDataset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Get Dataset Version ", !NeedPrintPackets);
                PrintInfo("Dataset Version: " + _nVValidator.GetDatasetVersion());
            }
            catch{}
        }

        /// <summary>
        /// Toggles receiving mode: stopping disables the device and clears the flag; starting syncs
        /// routing, enables payout and acceptance, and sets the flag so EscrowBill stacks each
        /// note.
        /// </summary>
        private void StartReceive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                // _needStackBill doubles as the "receiving" state, so the button caption and the
                // flag must change together.
                if (_needStackBill)
                {
                    _nVValidator.Disable();
                    _needStackBill = false;
                    StartReceive.Content = "Start Receive";
                }
                else
                {
                    var index = 0;
                    // RouteSettings checkboxes are paired with Denominations by position, the same
                    // pairing SetRouting_Click relies on.
                    var chekList = RouteSettings.Children.OfType<CheckBox>().ToList();
                    foreach (int deno in Denominations)
                    {
                        bool isPoutout = _nVValidator.GetRouting(deno, ValidatorCurrency.UAH);
                        // Routing is written only when the checkbox has a value that differs from
                        // the device, so matching values cost one read and no write.
                        if (chekList[index].IsChecked.HasValue && isPoutout != chekList[index].IsChecked)
                            _nVValidator.SetRouting(deno, (bool)chekList[index].IsChecked, ValidatorCurrency.UAH);
                        index++;
                    }
                    // Bezel arguments differ from those used by the payout buttons.
                    _nVValidator.ConfigureBezel(0,0, 255, false);
                    
                    _nVValidator.EnablePayout();
                    // Payout is enabled before note acceptance.
                    _nVValidator.Enable(false);
                    // Set only after every call above has returned; if one throws, the catch
                    // prints the error and the mode stays off.
                    _needStackBill = true;
                    StartReceive.Content = "Stop Receive";
                    
                }
            }
            catch (Exception exc) { PrintError(exc); }
        }

        /// <summary>
        /// Reads the routing of every note value and prints them as one block, one line per value.
        /// </summary>
        private void ShowAllRouting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                var text = string.Empty;
                foreach (int deno in Denominations)
                {
                    bool isPoutout = _nVValidator.GetRouting(deno, ValidatorCurrency.UAH);
                    // Lines are joined into one string so the block is appended in a single
                    // PrintInfo call.
                    text += $"{deno} UAH  - {(isPoutout ? "in payout" : "in cashbox")} \n";
                }
                PrintInfo(text);
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other buttons, the label is logged before the connection check, so it appears
        /// even when no command is sent.
        /// </summary>
        private void HaltPayout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PrintInfo("HaltPayout ", !NeedPrintPackets);
                if(AllowSendCommand)_nVValidator.HaltPayout();
            }
            catch { }
        }

        private void SmartEmpty_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Smart Empty ", !NeedPrintPackets);
                _nVValidator.SmartEmpty();
            }
            catch { }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Reset ", !NeedPrintPackets);
                _nVValidator.Reset();
            }
            catch { }
        }

        /// <summary>
        /// Builds a value-to-count map from the FloatDenomSettings text boxes and sends it as a
        /// float request in UAH.
        /// </summary>
        private void FloatByDenomination_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                bool testOnly = FloatByDenominationOption.IsChecked == true;
                var values = FloatDenomSettings.Children.OfType<TextBox>().ToList();
                var dict = new Dictionary<int, int>();
                var index = 0;
                foreach (int deno in Denominations)
                {
                    // Unlike PayoutByDenomination, zero counts are kept here, so valid range is 0
                    // to 254 and a "0" box still puts that value in the map.
                    if (int.TryParse(values[index].Text, out int numb) && numb >= 0 && numb < 255)
                    {
                        dict.Add(deno, numb);
                    }
                    index++;
                }
                if (dict.Count == 0) return;
                PrintInfo("FloatByDenomination ", !NeedPrintPackets);
                // The FloatByDenominationOption checkbox is inverted before it is passed, so a
                // checked box sends false.
                _nVValidator.FloatByDenomination(dict, out PayoutAmountErrorCode isValid, !testOnly, ValidatorCurrency.UAH);
                if (isValid != PayoutAmountErrorCode.NoError)
                {
                    PrintInfo($"Cannot payout: {isValid}");
                }

            }
            catch { }
        }

        /// <summary>
        /// Sends a float request with a target amount and a lower amount, both parsed from text
        /// boxes, in UAH.
        /// </summary>
        private void FloatAmount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Float Amount ", !NeedPrintPackets);
                int.TryParse(FloatMinAmountSum.Text, out var lowValue);
                int.TryParse(FloatAmountSum.Text, out var value);
                bool testOnly = FloatOption.IsChecked == true;
                // There is no zero check here, so an empty or non-numeric box is sent as 0;
                // FloatOption is inverted as in FloatByDenomination.
                _nVValidator.FloatAmount(value, lowValue, out PayoutAmountErrorCode isValid, !testOnly, ValidatorCurrency.UAH);
                if (isValid != PayoutAmountErrorCode.NoError)
                {
                    PrintInfo($"Cannot payout: {isValid}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Prints the cashbox payout data returned by the device, one line per entry, followed by
        /// the total value.
        /// </summary>
        private void CashboxPayoutOperationData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!AllowSendCommand) return;
                PrintInfo("Cashbox Payout Operation Data ", !NeedPrintPackets);
                var data = _nVValidator.CashboxPayoutOperationData();
                decimal total = 0;
                foreach(BillsInfo info in data)
                {
                    // Total is value times count summed over entries, e.g. 50 x 4 and 200 x 1 give
                    // 400.
                    total += info.Denomination * info.BillsCount;
                    PrintInfo($"{info.Denomination} {info.Currency.CurrencyShortName} - {info.BillsCount} шт");
                }
                PrintInfo($"Total: {total} UAH.");
            }
            catch { }
        }
        #endregion
    }
}
