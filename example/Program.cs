/*
 * Saves three Book rows on the server given as HOST PORT, then runs each PARISClient call in turn
 * and prints every result. The calls are a whole-table read, a QueryOver read, a lambda filter, a
 * read by id, an edited resave, a version check, a delete and a free command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NHibernate.Criterion;
using PARISMessage.Model;

namespace Example
{
    [Serializable]
    public class Book : IEntityBase
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public String Title { get; set; }
        public int Year { get; set; }

        public override String ToString() => $"#{Id} v{Version} {Title} ({Year})";
    }

    static class Program
    {
        // mono Example.exe HOST PORT
        static void Main(String[] args)
        {
            // args[0] must be an IP address literal, since IPAddress.Parse does not resolve host
            // names.
            PARISClient.PARISClient client = new PARISClient.PARISClient(new IPEndPoint(IPAddress.Parse(args[0]), Int32.Parse(args[1])), 10000);
            String id = null;
            foreach (Book book in new[] { new Book { Title = "Emma", Year = 1815 }, new Book { Title = "Dracula", Year = 1897 }, new Book { Title = "Ulysses", Year = 1922 } })
            {
                // After the loop, id holds the key answered for the last book, Ulysses, which is
                // read back below.
                id = (String)client.SaveObject(book);
                Console.WriteLine("SaveObject: id " + id);
            }
            List<Book> books = client.GetTable<Book>();
            Print("GetTable", books);
            Print("GetTable with a QueryOver", client.GetTable<Book>(QueryOver.Of<Book>().Where(book => book.Year < 1850)));
            int year = 1850;
            // Of the three books saved above, only Ulysses passes: Emma fails the year test and
            // Dracula has no lowercase y.
            Print("GetTableFiltered", client.GetTableFiltered<Book>(book => book.Year > year && book.Title.Contains("y")));
            Book found = client.GetObjectById<Book>(Int32.Parse(id));
            Console.WriteLine("GetObjectById: " + found);
            found.Title += ", second edition";
            found = client.SaveObject2(found);
            Console.WriteLine("SaveObject2: " + found);
            // books was read before the edit, so the edited book's entry still holds its old
            // version and no longer matches.
            Print("CheckObjectVersions", client.CheckObjectVersions<Book>(books.ToDictionary(book => (Object)book.Id, book => book.Version.ToString()), QueryOver.Of<Book>()));
            Console.WriteLine("DeleteObject: " + client.DeleteObject(found));
            Console.WriteLine("ExecuteCommand: " + client.ExecuteCommand("HELLO", "hello, server", null));
        }

        static void Print<T>(String call, IEnumerable<T> rows)
        {
            Console.WriteLine(call + ": " + String.Join("; ", rows));
        }
    }
}
