/*
 * Exception types for SQLite failures that carry the SQLite3 result code. Their constructors are
 * protected, so instances are created through the static New factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLite
{
    public class SQLiteException : Exception
    {
        public SQLite3.Result Result { get; private set; }

        protected SQLiteException(SQLite3.Result r, string message) : base(message)
        {
            Result = r;
        }

        public static SQLiteException New(SQLite3.Result r, string message)
        {
            return new SQLiteException(r, message);
        }
    }

    public class NotNullConstraintViolationException : SQLiteException
    {
        public IEnumerable<TableMapping.Column> Columns { get; protected set; }

        protected NotNullConstraintViolationException(SQLite3.Result r, string message)
            : this(r, message, null, null)
        {
        }

        protected NotNullConstraintViolationException(SQLite3.Result r, string message, TableMapping mapping, object obj)
            : base(r, message)
        {
            // Columns is set only when both a mapping and an object are given, and otherwise stays
            // null. It lists mapped columns that are not nullable but read null on obj, and
            // because Where is deferred, that check runs each time Columns is enumerated.
            if (mapping != null && obj != null)
            {
                Columns = mapping.Columns.Where(column => !column.IsNullable && column.GetValue(obj) == null);
            }
        }

        public static NotNullConstraintViolationException New(SQLite3.Result r, string message)
        {
            return new NotNullConstraintViolationException(r, message);
        }

        public static NotNullConstraintViolationException New(SQLite3.Result r, string message, TableMapping mapping, object obj)
        {
            return new NotNullConstraintViolationException(r, message, mapping, obj);
        }

        /// <summary>
        /// Wraps an existing SQLiteException, keeping its result code and message and adding the
        /// column details.
        /// </summary>
        public static NotNullConstraintViolationException New(SQLiteException exception, TableMapping mapping, object obj)
        {
            return new NotNullConstraintViolationException(exception.Result, exception.Message, mapping, obj);
        }
    }
}
