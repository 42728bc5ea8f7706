using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garvifen.Terminal.Devices.Validators.CashValidator.ITL;
using Interfaces.CashValidator;
using NV200;
using NVValidatorTest.Validator.Events;
using Xunit.Sdk;

namespace NVValidatorTest.Tests
{
    /// <summary>
    /// A fresh socat link with an NV200Device at one end and the driver, made as the window makes
    /// it, at the other. The driver's events are recorded in order; Dispose closes everything.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly List<KeyValuePair<string, EventArgs>> events = new List<KeyValuePair<string, EventArgs>>();
        private int cursor;

        public Rig(bool open = true)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            Link = new SerialLink();
            try
            {
                Device = new NV200Device(Link.Device);
                Validator = new NVValidator((message, newln) => { }) {PortName = Link.Host};
                Subscribe(Validator);
                if (open) Open();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public SerialLink Link { get; }

        public NV200Device Device { get; }

        public ICashValidator Validator { get; }

        /// <summary>
        /// Opens the validator and waits for the first poll's Initializing; a command sent before
        /// it would be overwritten by that state.
        /// </summary>
        public void Open()
        {
            Validator.Open();
            WaitFor("Initializing");
        }

        /// <summary>
        /// Waits for the next event of that name (and match) after the last one waited for.
        /// </summary>
        public T WaitFor<T>(string name, Func<T, bool> match = null) where T : EventArgs
        {
            var deadline = DateTime.Now + Timeout;
            lock (events)
            {
                while (true)
                {
                    for (var i = cursor; i < events.Count; i++)
                    {
                        if (events[i].Key != name || !(match?.Invoke((T) events[i].Value) ?? true)) continue;
                        cursor = i + 1;
                        return (T) events[i].Value;
                    }
                    var left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(events, left))
                        throw new XunitException($"no {name} event; saw {string.Join(", ", events.Select(e => e.Key))}");
                }
            }
        }

        public void WaitFor(string name)
        {
            WaitFor<EventArgs>(name);
        }

        /// <summary>
        /// Whether an event of that name was recorded after the last one waited for.
        /// </summary>
        public bool Saw(string name)
        {
            lock (events) return events.Skip(cursor).Any(e => e.Key == name);
        }

        public void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.Now + Timeout;
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new XunitException("condition not met in time");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Feeds the notes one by one and stacks each, with acceptance and the payout device on,
        /// so that notes routed to payout go to the store.
        /// </summary>
        public void Store(params int[] values)
        {
            Validator.EnablePayout();
            Validator.Enable(false);
            foreach (var value in values)
            {
                WaitUntil(() => Device.InsertNote(value));
                WaitFor<EscrowBillEventArgs>("EscrowBill", e => e.Denomination == (ulong) value);
                Validator.StackBill();
                WaitFor<BillStackedEventArgs>("BillStacked", e => e.Denomination == value);
            }
        }

        public void Dispose()
        {
            try
            {
                Validator?.Close();
            }
            finally
            {
                try
                {
                    Device?.Dispose();
                }
                finally
                {
                    Link.Dispose();
                }
            }
        }

        private void Record(string name, EventArgs args)
        {
            lock (events)
            {
                events.Add(new KeyValuePair<string, EventArgs>(name, args));
                Monitor.PulseAll(events);
            }
        }

        private void Subscribe(ICashValidator validator)
        {
            validator.Initializing += (s, e) => Record("Initializing", e);
            validator.Idling += (s, e) => Record("Idling", e);
            validator.Disabled += (s, e) => Record("Disabled", e);
            validator.AcceptingBill += (s, e) => Record("AcceptingBill", e);
            validator.EscrowBill += (s, e) => Record("EscrowBill", e);
            validator.StackingBill += (s, e) => Record("StackingBill", e);
            validator.BillStacked += (s, e) => Record("BillStacked", e);
            validator.ReturningBill += (s, e) => Record("ReturningBill", e);
            validator.BillReturned += (s, e) => Record("BillReturned", e);
            validator.RejectingBill += (s, e) => Record("RejectingBill", e);
            validator.BillDispensing += (s, e) => Record("BillDispensing", e);
            validator.BillDispensed += (s, e) => Record("BillDispensed", e);
            validator.Floating += (s, e) => Record("Floating", e);
            validator.Floated += (s, e) => Record("Floated", e);
            validator.Emptying += (s, e) => Record("Emptying", e);
            validator.Emptied += (s, e) => Record("Emptied", e);
            validator.SmartEmptying += (s, e) => Record("SmartEmptying", e);
            validator.SmartEmptied += (s, e) => Record("SmartEmptied", e);
            validator.IncompletePayout += (s, e) => Record("IncompletePayout", e);
        }
    }
}
