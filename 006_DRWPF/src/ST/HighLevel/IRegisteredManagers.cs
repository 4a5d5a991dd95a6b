using System;

namespace ST.HighLevel
{


    /// <summary>
    /// Registry of managers keyed by interface type; disposing the registry is part of its
    /// contract.
    /// </summary>
    public interface IRegisteredManagers : IDisposable
    {
        /// <summary>
        /// Use TryGetManager when absence is expected, since it returns null instead.
        /// </summary>
        T GetManager<T>() where T: class;

        /// <summary>
        /// Register a new manager, by its interface type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="manager"></param>
        /// <exception cref="Exception">Thrown when a thing has already been registered accepting this type (by name)</exception>
        void Register<T>(T manager) where T : class;

        /// <summary>
        /// Try to get a manager of given name. Returns null when not found.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        T TryGetManager<T>() where T : class;
    }
}
