using System;
using System.Collections.Generic;

namespace SpiroConnect.Common.DataAccess
{
	/// <summary>
	/// Defines the standard CRUD operations for a particular repository class
	/// to also be treated as a POCO
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public interface IRepository<T> : IDisposable where T : class
    {
        /// <summary>
        /// Ids are unsigned throughout the data layer.
        /// </summary>
        T GetById(uint id);
        ICollection<T> GetAll();
        void Add(T entity);
        void Modify(T entity);
        void Delete(T entity);
    }
}
