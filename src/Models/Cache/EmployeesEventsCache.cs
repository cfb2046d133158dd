/*
 * Keeps an in-memory list of EmployeeEvent records, saved as JSON in the plugin's data storage
 * directory and reloaded when PluginDataCache is constructed. Every change (add, update, delete,
 * clear) hands a write of the whole list to a shared static Queue, which runs the file writes one
 * after another on background tasks. The cache empties itself when the cafe session closes,
 * through a notification subscription that lasts until Dispose. Records are identified by the pair
 * of order id and employee HumanId, but lookup by order id alone returns the first match.
 */
using LormeDor.Front.Plugin.Zavod.Models.Zavod;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugin.Zavod.Models.Cache
{
    public class PluginDataCache : IDisposable
    {

        #region Fields

        /// <summary>
        /// Full path of employeesEvents.json under the plugin data storage directory, used both by
        /// the loader and by every queued write.
        /// </summary>
        private readonly string _cacheFilePath;
        private IDisposable _subscription;

        private List<EmployeeEvent> _employeeEvents = new List<EmployeeEvent>();

        /// <summary>
        /// Static, so writes from every cache instance share one chain of tasks and never overlap
        /// on the file.
        /// </summary>
        static Queue queue = new Queue();

        #endregion

        #region Constructors

        /// <summary>
        /// Инициализирует экземпляр класса PluginDataCache
        /// </summary>
        public PluginDataCache()
        {
            var cacheFileName = "employeesEvents";

            _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), cacheFileName + ".json");

            PluginContext.Log.Info($"======= EmployeesEventsCache constructing...   =========");
            if (File.Exists(_cacheFilePath))
            {
                try
                {
                    PluginContext.Log.Info($"Loading cache from file {_cacheFilePath}...");

                    // A file holding JSON null yields null here, and the loop below then throws,
                    // so such a file is also handled as corrupt.
                    _employeeEvents = JsonConvert.DeserializeObject<List<EmployeeEvent>>(File.ReadAllText(_cacheFilePath));

                    foreach (var item in _employeeEvents)
                    {
                        PluginContext.Log.Info($"{item.OrderId} - {item.Employee.Name}");
                    }
                }
                catch (Exception)   // Если не удалось загрузить кеш из файла, переименовываем испорченный файл и создаем новый список
                {
                    _employeeEvents = new List<EmployeeEvent>();
                    // Strips the trailing .json and appends a minute-precision timestamp, so
                    // employeesEvents.json becomes employeesEvents-<dd-MM-yyyy-HH-mm>-bug.json;
                    // the broken file is kept aside and the next save writes a fresh one.
                    var newFileName = _cacheFilePath.Remove(_cacheFilePath.LastIndexOf(".json"), 5) + $"-{DateTime.Now:dd-MM-yyyy-HH-mm}-bug.json";
                    File.Move(_cacheFilePath, newFileName);
                    PluginContext.Log.Error($"Error loading, old file was renamed to {newFileName}");
                }
            }
            // On session close the list is emptied and the empty list is saved; the returned
            // handle is kept so Dispose can unsubscribe.
            _subscription = PluginContext.Notifications.CafeSessionClosing.Subscribe(ClearOnCafeClosing);

            PluginContext.Log.Info($"EmployeesEventsCache constructed");
        }
        #endregion
        #region Methods

        public void Dispose()
        {
            _subscription.Dispose();
        }

        /// <summary>
        /// Существует ли в кэше данный элемент
        /// </summary>
        public bool Contains(EmployeeEvent employeeEvent)
        {
            // Matching uses order id and employee HumanId together, so one order can hold one
            // record per employee.
            return _employeeEvents.FirstOrDefault((i) => i.OrderId == employeeEvent.OrderId && i.Employee.HumanId == employeeEvent.Employee.HumanId) != null;
        }

        public void Delete(EmployeeEvent employeeEvent)
        {
            if (Contains(employeeEvent))
            {
                PluginContext.Log.Info($"Info about order ({employeeEvent.OrderId}) deleted from cache ");
                _employeeEvents.Remove(employeeEvent);
                SerializeCacheToFileAsync();
            }
        }

        /// <summary>
        /// Добавить в кеш
        /// </summary>
        public void AddOrUpdate(EmployeeEvent item)
        {
            if (Contains(item))
            {
                Update(item);
            }
            else
            {
                Add(item);
            }
        }

        private void Add(EmployeeEvent item)
        {
            _employeeEvents.Add(item);
            PluginContext.Log.Info($"Info about order ({item.OrderId}) added to cache");
            SerializeCacheToFileAsync();
        }

        public EmployeeEvent GetEmployeeEvent(Guid orderId)
        {
            // Matches on order id only: with several employees on one order the earliest added
            // record is returned, and null when nothing matches.
            return _employeeEvents.FirstOrDefault((i) => i.OrderId == orderId);
        }


        private void Update(EmployeeEvent item)
        {
            var updatedItem = _employeeEvents.First((i) => i.OrderId == item.OrderId && i.Employee.HumanId == item.Employee.HumanId);
            SerializeCacheToFileAsync();
        }

        private void ClearOnCafeClosing((IReceiptPrinter, IViewManager) obj)
        {
            Clear();
        }

        private void Clear()
        {
            _employeeEvents.Clear();
            SerializeCacheToFileAsync();
        }

        private void SerializeCacheToFileAsync()
        {
            // The lambda reads _employeeEvents when the task runs, not when it is queued, so each
            // write stores the list as it is at that moment.
            queue.Enqueue(() => {
                File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(_employeeEvents));
            });
        }
        #endregion
    }


    /// <summary>
    /// Runs delegates one at a time in the order they were enqueued, because each new one becomes a
    /// continuation of the previously enqueued task.
    /// </summary>
    public class Queue
    {
        private readonly object _locker = new object();
        /// <summary>
        /// Held weakly so a finished task can be collected; if it has been, the next delegate
        /// starts with Task.Run instead of chaining.
        /// </summary>
        private WeakReference<Task> _lastTask;


        //создать и начать дочернюю задачу (дождаться выполениня уже созаднной), установить себя как "актуальную"
        public Task Enqueue(Action action)
        {
            return Enqueue<object>(() =>
            {
                action();
                return null;
            });
        }

        //создать и начать дочернюю задачу (дождаться выполениня уже созаднной), установить себя как "актуальную"
        public Task<T> Enqueue<T>(Func<T> function)
        {
            // The lock makes reading and replacing _lastTask a single step, so two callers cannot
            // both chain onto the same predecessor.
            lock (_locker)
            {
                Task t = null;
                Task<T> newTask = null;
                if (_lastTask != null && _lastTask.TryGetTarget(out t))
                {
                    // ContinueWith runs whether the predecessor succeeded or faulted, so one
                    // failed file write does not block the writes after it.
                    newTask = t.ContinueWith((_) => function());
                }
                else
                {
                    newTask = Task.Run(function);
                }
                _lastTask = new WeakReference<Task>(newTask);
                return newTask;
            }
        }
    }
}
