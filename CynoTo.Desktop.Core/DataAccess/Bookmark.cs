/*
 * Saves named bookmarks of drug categories and reads them back. Each bookmark is a row in
 * Bookmark, and each bookmarked drug is a BookmarkDetail row linking the bookmark's id to a
 * CategoryId. Insert writes both in one transaction, GetAll returns bookmarks with empty drug
 * lists, and GetMarkedDrugs loads a bookmark's drugs by joining Category with BookmarkDetail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    using SQLite;
    [SQLite.Table("Bookmark")]
    public class Bookmark
    {
        private static string _tableName = "Bookmark";

        [AutoIncrement, PrimaryKey]
        [Column("BookmarkID")]
        public int BookmarkID { get; set; }

        [Column("BookmarkTitle")]
        public string BookmarkTitle { get; set; }

        /// <summary>
        /// Not stored as a column. It is filled by the constructor for saving, set to an empty list
        /// by GetAll, and read back separately through GetMarkedDrugs.
        /// </summary>
        [Ignore]
        public List<Category> BookmarkedDrugs { get; set; }

        /// <summary>
        /// For SQLITE to construct the object.
        /// </summary>
        public Bookmark()
        { }

        /// <summary>
        /// Creates the bookmark
        /// </summary>
        /// <param name="bookmarkTitle">Title of the bookmark.</param>
        /// <param name="markedDrugs">List of drugs to be bookmarked.</param>
        public Bookmark(string bookmarkTitle, List<Category> markedDrugs)
        {
            bookmarkTitle = bookmarkTitle == null || bookmarkTitle == "" ? "Untitled" : bookmarkTitle;
            this.BookmarkTitle = bookmarkTitle;
            this.BookmarkedDrugs = markedDrugs;
        }

        /// <summary>
        /// Insert the bookmark in database.
        /// </summary>
        /// <returns>The id</returns>
        public int Insert()
        {
            int insertedId;
            using (SQLite.SQLiteConnection dbaseConnection = Database.DBConnection)
            {
                try
                {
                    // The bookmark and its detail rows are committed together. BookmarkedDrugs
                    // must not be null, and an empty list stores only the bookmark row.
                    dbaseConnection.BeginTransaction();
                    // The default is applied again because objects built with the parameterless
                    // constructor or given a title through the setter skip the constructor's
                    // check.
                    this.BookmarkTitle = this.BookmarkTitle == null || this.BookmarkTitle == "" ? "Untitled" : this.BookmarkTitle;
                    dbaseConnection.Insert(this);
                    // sqlite-net writes the new auto-increment key back into BookmarkID on insert,
                    // and that key links the detail rows below.
                    insertedId = this.BookmarkID;
                    foreach (var drug in this.BookmarkedDrugs)
                    {
                        // A drug listed twice produces two identical detail rows, so
                        // GetMarkedDrugs would return it twice.
                        dbaseConnection.Insert(new BookmarkDetail { BookmarkID = insertedId, CategoryId = drug.CategoryId });
                    }
                    dbaseConnection.Commit();
                    return insertedId;
                }
                catch (SQLiteException)
                {
                    dbaseConnection.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbaseConnection.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Retrieves all the bookmarks.
        /// </summary>
        /// <returns></returns>
        public static List<Bookmark> GetAll()
        {
            List<Bookmark> bookmarks;
            using (SQLite.SQLiteConnection dbaseConnection = Database.DBConnection)
            {
                try
                {
                    bookmarks = new List<Bookmark>();
                    // Drug lists are not loaded here. Each bookmark gets an empty list so callers
                    // see no null, and GetMarkedDrugs returns the drugs on demand.
                    bookmarks = dbaseConnection.Table<Bookmark>().ToList();
                    foreach (var item in bookmarks)
                    {
                        item.BookmarkedDrugs = new List<Category>();
                    }
                    return bookmarks;
                }
                catch (SQLiteException)
                {
                    dbaseConnection.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbaseConnection.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Retrieves the drugs for the bookmark,
        /// </summary>
        /// <returns></returns>
        public List<Category> GetMarkedDrugs()
        {
            Bookmark bookmark = this;
            if (bookmark == null)
            {
                return new List<Category>();
            }

            using (SQLite.SQLiteConnection dbaseConnection = Database.DBConnection)
            {
                try
                {
                    // Only categories with a detail row for this BookmarkID are returned; a
                    // bookmark with no drugs gives an empty list.
                    string command = "SELECT drugs.* FROM Category drugs " +
                                    "JOIN BookmarkDetail bkdetail ON drugs.CategoryId = bkdetail.CategoryId " +
                                      "WHERE bkdetail.BookmarkID = ?";
                    List<Category> drugs = dbaseConnection.Query<Category>(command, bookmark.BookmarkID);
                    List<Category> result = drugs == null ? new List<Category>() : drugs;
                    return result;
                }
                catch (SQLiteException)
                {
                    dbaseConnection.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbaseConnection.Close();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Link row between a bookmark and a category. With no Table attribute, sqlite-net names its
    /// table after the class, which matches the BookmarkDetail name used in the join above.
    /// </summary>
    internal class BookmarkDetail
    {
        private static string _tableName = "BookmarkDetail";

        public int BookmarkID { get; set; }

        public int CategoryId { get; set; }
    }
}
