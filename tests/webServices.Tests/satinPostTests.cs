/*
 * Tests that satinPost.print writes c:\satin\sql\room.sql in the home for a record of type room.
 * The file holds a SQL table and Java and Android templates for each field except action.
 */
using Xunit;
using Library;

namespace webServices.Tests
{
    public class satinPostTests : Home
    {
        [Fact]
        public void PrintWritesTheSqlAndAndroidTemplateOfTheRecordType()
        {
            var post = new satinPost();
            post.add("action", "save");
            post.add("record_type", "room");
            post.add("room_no", "101");

            Assert.Equal(0, post.print());

            string sql = Read("c:\\satin\\sql\\room.sql");
            Assert.Contains("CREATE TABLE IF NOT EXISTS  `room`(", sql);
            Assert.Contains("`room_no` varchar(32) NOT NULL,", sql);
            Assert.DoesNotContain("`action`", sql);
            // Field names keep their underscores in code but show spaces in the Android label.
            Assert.Contains("   public String room_no;", sql);
            Assert.Contains("android:text=\"room no\"", sql);
        }
    }
}
