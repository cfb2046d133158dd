/*
 * RequestQueue holds RequestInQueue items (ticket id, order number, order id) and, from
 * construction on, runs a background loop that every 30 seconds takes the items present at the
 * start of the pass and passes each one to TryToSentRequest, which writes a log line.
 */
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugin.Zavod.Models.Zavod
{
    public class RequestInQueue
    {
        public int TicketId { get; set; }
        public int OrderNumber { get; set; }
        public Guid OrderId { get; set; }

        public RequestInQueue(int ticketId, int orderNumber, Guid orderId)
        {
            TicketId = ticketId;
            OrderNumber = orderNumber;
            OrderId = orderId;
        }

    }

    public class RequestQueue
    {
        private Queue<RequestInQueue> _queue { get; set; }

        public void Enqueue(RequestInQueue orderInQueue)
        {
            _queue.Enqueue(orderInQueue);
        }

        public RequestQueue()
        {
            _queue = new Queue<RequestInQueue>();
            // The queue must exist before the loop starts, because the loop reads it on every
            // pass.
            StartProcessing();
        }

        private void StartProcessing()
        {
            Task.Factory.StartNew(async () =>
            {
                while (true)
                {
                    await Task.Delay(30 * 1000);
                    // The count is taken once per pass, so items enqueued during a pass wait for
                    // the next one.
                    int size = _queue.Count;
                    if (size > 0)
                    {
                        PluginContext.Log.Info($"Requests queue size: {size} items");
                    }
                    for (int i = 0; i < size; i++)
                    {
                        try
                        {
                            RequestInQueue order = _queue.Dequeue();
                            TryToSentRequest(order);
                        }
                        catch (Exception) { }
                    };
                };
            });
        }

        private void TryToSentRequest(RequestInQueue orderToQueue)
        {
            PluginContext.Log.Info("Sending a request again");
        }

    }
}
