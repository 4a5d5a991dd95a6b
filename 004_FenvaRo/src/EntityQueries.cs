using System;
using System.Collections.Generic;
using System.Linq;
using FenvaRo.Data;
using Microsoft.Data.Sqlite;

namespace FenvaRo
{
    /// <summary>
    /// Queries on the local template database (FenvaRo.Data.Database). Rows are read into the
    /// entities of Database.Designer.cs; EntityQueries.Cache.cs hands them on as DRWPF's types.
    /// </summary>
    public static partial class EntityQueries
    {
        /// <summary>
        /// Null when no template has this ID.
        /// </summary>
        public static string GetTemplateXML(long templateID)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, "SELECT XML FROM Template WHERE ID = $id");
                command.Parameters.AddWithValue("$id", templateID);
                return command.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Names are unique per author only, so templates of other authors may share the name.
        /// Null when this author has no template of this name.
        /// </summary>
        public static Template_DB GetTemplateOfSameName(string name, Guid authorID)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, "SELECT * FROM Template WHERE TemplateName = $name AND AuthorID = $author");
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$author", authorID);
                return ReadTemplates(command).FirstOrDefault();
            }
        }

        /// <summary>
        /// The rows of those of the IDs that exist, in no particular order.
        /// </summary>
        public static Template_DB[] GetTemplates_DB(long[] IDs)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, null);
                command.CommandText = "SELECT * FROM Template WHERE ID IN (" + AddParameters(command, IDs) + ")";
                return ReadTemplates(command);
            }
        }

        public static Template_DB[] GetTemplates_DBByAuthor(Guid authorID)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, "SELECT * FROM Template WHERE AuthorID = $author ORDER BY TemplateName COLLATE NOCASE");
                command.Parameters.AddWithValue("$author", authorID);
                return ReadTemplates(command);
            }
        }

        public static Tag[] GetTags(bool autoTagsToo)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, "SELECT * FROM Tag WHERE $auto OR Automated = 0 ORDER BY Family, ID");
                command.Parameters.AddWithValue("$auto", autoTagsToo);
                return ReadTags(command);
            }
        }

        public static Tag[] GetTagsOfTemplate(long templateID)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, "SELECT Tag.* FROM Tag JOIN TemplateByTag ON TemplateByTag.TagID = Tag.ID WHERE TemplateByTag.TemplateID = $id ORDER BY Tag.Family, Tag.ID");
                command.Parameters.AddWithValue("$id", templateID);
                return ReadTags(command);
            }
        }

        /// <summary>
        /// The tag rows of the templates given.
        /// </summary>
        public static TemplateByTag[] GetTemplateByTags(long[] templateIDs)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, null);
                command.CommandText = "SELECT PrimKey, TemplateID, TagID FROM TemplateByTag WHERE TemplateID IN (" + AddParameters(command, templateIDs) + ") ORDER BY PrimKey";
                var rows = new List<TemplateByTag>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(TemplateByTag.CreateTemplateByTag(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)));
                return rows.ToArray();
            }
        }

        /// <summary>
        /// Overwrites the author's template of the same name if there is one, else adds a new
        /// template; either way its tags become tagIds. previews are the first, even and odd page (the
        /// last one given stands in for those missing).
        /// Returns the template's ID.
        /// </summary>
        public static long SaveOrUpdateTemplate_DB(string xml, long[] tagIds, string name, byte[] icon, byte[][] previews, bool deleteable, Guid authorID)
        {
            using (var db = Database.Open())
            using (var transaction = db.BeginTransaction())
            {
                var find = Database.Command(db, "SELECT ID FROM Template WHERE TemplateName = $name AND AuthorID = $author", transaction);
                find.Parameters.AddWithValue("$name", name);
                find.Parameters.AddWithValue("$author", authorID);
                object existing = find.ExecuteScalar();

                var save = Database.Command(db, existing == null
                    ? "INSERT INTO Template (TemplateName, XML, AuthorID, DateModified, Icon, PreviewFirstPage, PreviewEvenPages, PreviewOddPages, Deleteable) "
                        + "VALUES ($name, $xml, $author, $date, $icon, $first, $even, $odd, $deleteable); SELECT last_insert_rowid()"
                    : "UPDATE Template SET XML = $xml, DateModified = $date, Icon = $icon, PreviewFirstPage = $first, PreviewEvenPages = $even, PreviewOddPages = $odd, Deleteable = $deleteable WHERE ID = $id; "
                        + "DELETE FROM TemplateByTag WHERE TemplateID = $id; SELECT $id", transaction);
                save.Parameters.AddWithValue("$id", existing ?? DBNull.Value);
                save.Parameters.AddWithValue("$name", name);
                save.Parameters.AddWithValue("$xml", xml);
                save.Parameters.AddWithValue("$author", authorID);
                save.Parameters.AddWithValue("$date", DateTime.Now);
                save.Parameters.AddWithValue("$icon", icon);
                save.Parameters.AddWithValue("$first", previews[0]);
                save.Parameters.AddWithValue("$even", previews[Math.Min(1, previews.Length - 1)]);
                save.Parameters.AddWithValue("$odd", previews[Math.Min(2, previews.Length - 1)]);
                save.Parameters.AddWithValue("$deleteable", deleteable);
                long ID = Convert.ToInt64(save.ExecuteScalar());

                var addTag = Database.Command(db, "INSERT INTO TemplateByTag (TemplateID, TagID) VALUES ($id, $tag)", transaction);
                addTag.Parameters.AddWithValue("$id", ID);
                var tag = addTag.Parameters.Add("$tag", SqliteType.Integer);
                foreach (long tagID in tagIds)
                {
                    tag.Value = tagID;
                    addTag.ExecuteNonQuery();
                }
                transaction.Commit();
                return ID;
            }
        }

        /// <summary>
        /// IDs of the templates whose name contains text (any case) and that carry any of the tags,
        /// ordered by name. A null text or null tags does not filter. Without includePublic only
        /// the templates of ownAuthorID are searched.
        /// </summary>
        public static long[] SearchForTemplates(string text, long[] tags, bool includePublic, Guid ownAuthorID)
        {
            using (var db = Database.Open())
            {
                var command = Database.Command(db, null);
                command.CommandText = "SELECT ID FROM Template WHERE ($text IS NULL OR instr(lower(TemplateName), lower($text)) > 0) AND ($public OR AuthorID = $author)"
                    + (tags == null ? "" : " AND ID IN (SELECT TemplateID FROM TemplateByTag WHERE TagID IN (" + AddParameters(command, tags) + "))")
                    + " ORDER BY TemplateName COLLATE NOCASE, ID";
                command.Parameters.AddWithValue("$text", (object)text ?? DBNull.Value);
                command.Parameters.AddWithValue("$public", includePublic);
                command.Parameters.AddWithValue("$author", ownAuthorID);
                var IDs = new List<long>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        IDs.Add(reader.GetInt64(0));
                return IDs.ToArray();
            }
        }

        /// <summary>
        /// Deletes the template and its tag rows, but only a deleteable one. False when nothing was
        /// deleted.
        /// </summary>
        public static bool DeleteTemplate(long templateID)
        {
            using (var db = Database.Open())
            using (var transaction = db.BeginTransaction())
            {
                var deleteTags = Database.Command(db, "DELETE FROM TemplateByTag WHERE TemplateID IN (SELECT ID FROM Template WHERE ID = $id AND Deleteable)", transaction);
                deleteTags.Parameters.AddWithValue("$id", templateID);
                deleteTags.ExecuteNonQuery();
                var delete = Database.Command(db, "DELETE FROM Template WHERE ID = $id AND Deleteable", transaction);
                delete.Parameters.AddWithValue("$id", templateID);
                bool deleted = delete.ExecuteNonQuery() == 1;
                transaction.Commit();
                return deleted;
            }
        }

        /// <summary>
        /// Adds one parameter per value and returns their names, comma-separated, for an IN list.
        /// </summary>
        private static string AddParameters(SqliteCommand command, long[] values)
        {
            string[] names = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                names[i] = "$v" + i;
                command.Parameters.AddWithValue(names[i], values[i]);
            }
            return string.Join(", ", names);
        }

        private static Template_DB[] ReadTemplates(SqliteCommand command)
        {
            var rows = new List<Template_DB>();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(Database.ReadTemplate(reader));
            return rows.ToArray();
        }

        private static Tag[] ReadTags(SqliteCommand command)
        {
            var tags = new List<Tag>();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    tags.Add(Database.ReadTag(reader));
            return tags.ToArray();
        }
    }
}
