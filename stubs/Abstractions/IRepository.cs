// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.DataPersistence repository.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Braroro.Mizar.TC.Libs.Abstractions.DataPersistence
{
    /// <summary>
    /// Stored rows of one type.
    /// </summary>
    public interface IRepository<T>
    {
        /// <summary>
        /// The row with the given key values, or null when there is none.
        /// </summary>
        T Get(params object[] keys);

        void Add(T item);

        void Update(T item);

        T[] GetAll(Expression<Func<T, bool>> predicate);

        /// <summary>
        /// Deletes the given rows and returns how many were deleted.
        /// </summary>
        int Delete(IEnumerable<T> items);

        /// <summary>
        /// Deletes the matching rows and returns how many were deleted.
        /// </summary>
        int Delete(Expression<Func<T, bool>> predicate);
    }
}
