/*
 * Checks opening a Book from the emptied test database: by a stored name, by an unknown name,
 * which throws, and through BySELLEVEL.
 */
using System;
using Xunit;

namespace BIMBook.Tests
{
    public class BookTests : Admin
    {
        [Fact]
        public void ByNameOpensAStoredCookbookAndRefusesAnUnknownOne()
        {
            Book book = OpenBook();
            Assert.Equal(BookName, book.Name);
            // OpenBook adds no DefaultRecipeParameter edge, so this stays null.
            Assert.Null(book.DefaultRecipeParameter);

            var error = Assert.Throws<InvalidOperationException>(() => Book.ByName("Missing", "localhost", 2424, "root", ""));
            Assert.Equal("No connection with database!", error.Message);
        }

        [Fact]
        public void BySELLEVELOpensTheSELLEVELCookbook()
        {
            // Stored directly, since BySELLEVEL takes no name.
            Vertex("BIMCookBooks", "Name", "SELLEVEL Cookbook", "Description", "base");
            Assert.Equal("SELLEVEL Cookbook", Book.BySELLEVEL().Name);
        }
    }
}
