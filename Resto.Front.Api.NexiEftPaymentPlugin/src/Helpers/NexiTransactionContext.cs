using System;
using System.Collections.Generic;
using System.IO;
using NexiEftWrapper;
using NexiEftWrapper.Structures;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.NexiEftPaymentPlugin.Helpers
{
    /// <summary>
    /// The terminal's answers to the approved payments, by order and transaction, so that a return
    /// can void the payment's STAN, also after a restart. They are kept in one file as the
    /// driver's bytes, since the ticket holds 0x7F and ESC, which XML cannot hold.
    /// </summary>
    public sealed class NexiTransactionContext
    {
        private readonly string path;
        private readonly object sync = new object();

        public NexiTransactionContext(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The payment item is not stored: a void needs only the terminal's answer.
        /// </summary>
        public void SaveOrUpdateOrder(Guid orderId, IPaymentItem paymentItem, TPOSData posData, Guid transactionId)
        {
            lock (sync)
            {
                var records = Read();
                records[(orderId, transactionId)] = posData;
                Write(records);
            }
        }

        /// <summary>
        /// The stored answer, or an empty one when the transaction was not stored.
        /// </summary>
        public TPOSData GetOrder(Guid orderId, Guid transactionId)
        {
            lock (sync)
            {
                Read().TryGetValue((orderId, transactionId), out var posData);
                return posData;
            }
        }

        public void DeleteOrder(Guid orderId, Guid transactionId)
        {
            lock (sync)
            {
                var records = Read();
                if (records.Remove((orderId, transactionId)))
                {
                    Write(records);
                }
            }
        }

        private Dictionary<(Guid, Guid), TPOSData> Read()
        {
            var records = new Dictionary<(Guid, Guid), TPOSData>();
            if (File.Exists(path))
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        var key = (new Guid(reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)));
                        records[key] = reader.ReadBytes(reader.ReadInt32()).fromBytes<TPOSData>();
                    }
                }
            }
            return records;
        }

        private void Write(Dictionary<(Guid, Guid), TPOSData> records)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                foreach (var record in records)
                {
                    byte[] posData = record.Value.getBytes();
                    writer.Write(record.Key.Item1.ToByteArray());
                    writer.Write(record.Key.Item2.ToByteArray());
                    writer.Write(posData.Length);
                    writer.Write(posData);
                }
            }
        }
    }
}
