/*
 * Exercises the order-desk site end to end over HTTP and calls its Data helper directly. Each test
 * first saves an order for a customer with a fresh random name, then reads the result back through
 * the site's pages or straight from the database. Stored line prices show tiered pricing, for
 * example ROSE at 4.50 each for 2 but 3.75 each for 10. Sales reports are compared before and
 * after a save, so rows left by earlier runs do not matter. Raw SQL here is written in MariaDB
 * syntax (CREATE OR REPLACE TABLE, OUT parameters).
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// Runs against the started site on 127.0.0.1:8080 and, through Data, the database behind the SQL Server stand-in
public class OrderDeskTests
{
    private const string Site = "http://127.0.0.1:8080/";

    private static string Get(string page)
    {
        using (WebClient client = new WebClient())
        {
            return client.DownloadString(Site + page);
        }
    }

    private static string Post(string page, OrderData order)
    {
        using (WebClient client = new WebClient())
        {
            // The order is posted as a JSON body. The reply is itself a JSON-encoded string, so it
            // is deserialized to plain text before callers match it.
            return JsonConvert.DeserializeObject<string>(client.UploadString(Site + page, JsonConvert.SerializeObject(order)));
        }
    }

    private static Dictionary<string, string> Items(params string[] codesAndQuantities)
    {
        Dictionary<string, string> items = new Dictionary<string, string>();
        // Arguments are read as code, quantity pairs: Items("ROSE", "2", "FERN", "1") gives ROSE→2
        // and FERN→1. An odd count throws on the last code, and a repeated code throws from Add.
        // Quantities stay strings so that bad ones such as "many" can be sent.
        for (int i = 0; i < codesAndQuantities.Length; i += 2)
        {
            items.Add(codesAndQuantities[i], codesAndQuantities[i + 1]);
        }
        return items;
    }

    private static OrderData NewOrder(string name, Dictionary<string, string> items)
    {
        Customer customer = new Customer { TxtName = name, TxtFirstName = "Ann", TxtLastName = "Lee", TxtAddress = "1 Elm St", TxtZip = "12345", TxtPrimaryPhone = "555-0100", TxtAlternatePhone = "555-0101", TxtEmail = "ann@example.com" };
        return new OrderData { customer = customer, orderItems = items };
    }

    private static string NewName()
    {
        // Twelve random hex digits make each test's customer name new. This matters because saving
        // a second order under an existing name fails with a duplicate-entry error (see
        // ErrorsReachTheCaller).
        return "Nursery " + Guid.NewGuid().ToString("N").Substring(0, 12);
    }

    // Saves a new customer's order and gives back the customer's ID
    private static string Save(string name, Dictionary<string, string> items)
    {
        string reply = Post("update.aspx?req=save", NewOrder(name, items));
        // The digits before the four capital letters are taken as the customer ID.
        // GivesCustomersOrder checks the same shape in TxtOrderID.
        Match match = Regex.Match(reply, "^Order saved successfully with Order ID: ([0-9]+)[A-Z]{4}$");
        Assert.True(match.Success, reply);
        return match.Groups[1].Value;
    }

    private static OrderData GetOrder(string customerID)
    {
        return JsonConvert.DeserializeObject<OrderData>(Get("update.aspx?customerID=" + customerID));
    }

    // The customer's order lines as "plant=price", by plant
    private static string[] LinePrices(string customerID)
    {
        // Reads straight from the database using the site's configured connection string. Fill
        // opens and closes the connection itself.
        SqlCommand command = new SqlCommand("SELECT ItemID, Price FROM OrderItems WHERE CustomerID = @CustomerID ORDER BY ItemID", new SqlConnection(ConfigurationManager.AppSettings["connectionString"]));
        command.Parameters.AddWithValue("@CustomerID", customerID);
        DataTable lines = new DataTable();
        new SqlDataAdapter(command).Fill(lines);
        return lines.Rows.Cast<DataRow>().Select(row => row["ItemID"] + "=" + row["Price"]).ToArray();
    }

    private static JToken Sales(string fn, string column, string value)
    {
        JToken row = JObject.Parse(Get("Callback.aspx?fn=" + fn))["data"].FirstOrDefault(r => (string)r[column] == value);
        // A plant or customer missing from the report counts as zero sales. That way a
        // before/after difference still works the first time something is sold.
        return row ?? JObject.Parse("{\"TotalQuantity\":0,\"TotalSales\":0}");
    }

    [Fact]
    public void ListsCustomers()
    {
        string name = NewName();
        string customerID = Save(name, Items("ROSE", "1"));
        List<SelectOption> customers = JsonConvert.DeserializeObject<List<SelectOption>>(Get("update.aspx?req=all"));
        Assert.Contains(customers, c => c.Name == name && c.CustomerID == customerID);
    }

    [Fact]
    public void GivesCustomersOrder()
    {
        string name = NewName();
        string customerID = Save(name, Items("FERN", "3", "TULIP", "7"));
        OrderData order = GetOrder(customerID);
        Assert.Equal(name, order.customer.TxtName);
        Assert.Equal("555-0101", order.customer.TxtAlternatePhone);
        Assert.Equal("ann@example.com", order.customer.TxtEmail);
        Assert.Matches("^" + customerID + "[A-Z]{4}$", order.customer.TxtOrderID);
        Assert.Equal(Items("FERN", "3", "TULIP", "7"), order.orderItems);
        Assert.Equal(new[] { "FERN:3", "TULIP:7" }, order.OrderItemsList.Select(i => i.ItemID + ":" + i.QuantityOrdered).OrderBy(i => i));
    }

    [Fact]
    public void SavesPricedOrder()
    {
        string customerID = Save(NewName(), Items("ROSE", "2", "LAVENDER", "3"));
        // 2 roses at 4.50 give 9.00 and 3 lavender at 3.40 give 10.20. Lines come back sorted by
        // plant code.
        Assert.Equal(new[] { "LAVENDER=10.20", "ROSE=9.00" }, LinePrices(customerID));
    }

    [Fact]
    public void UpdatesOrder()
    {
        string name = NewName();
        string customerID = Save(name, Items("ROSE", "5", "FERN", "1"));
        OrderData order = GetOrder(customerID);
        order.customer.TxtFirstName = "Bea";
        order.customer.TxtAddress = "9 Pine Rd";
        order.orderItems = Items("TULIP", "4", "ROSE", "2");
        Assert.Equal("Order for Bea Lee updated successfully", Post("update.aspx?req=update", order));
        OrderData updated = GetOrder(customerID);
        Assert.Equal("Bea", updated.customer.TxtFirstName);
        Assert.Equal("9 Pine Rd", updated.customer.TxtAddress);
        Assert.Equal(order.orderItems, updated.orderItems);
        // Updating replaces the lines rather than adding to them. FERN disappears, ROSE is
        // repriced for 2 (9.00), and 4 tulips at 1.20 give 4.80.
        Assert.Equal(new[] { "ROSE=9.00", "TULIP=4.80" }, LinePrices(customerID));
    }

    [Fact]
    public void SalesByPlantAddsWhatIsSaved()
    {
        JToken before = Sales("salesbyplant", "PlantCode", "LAVENDER");
        Save(NewName(), Items("LAVENDER", "5"));
        JToken after = Sales("salesbyplant", "PlantCode", "LAVENDER");
        Assert.Equal(5, (int)after["TotalQuantity"] - (int)before["TotalQuantity"]);
        // 5 lavender at 3.40 each add 17.00 to the plant's total.
        Assert.Equal(17.00m, (decimal)after["TotalSales"] - (decimal)before["TotalSales"]);
    }

    [Fact]
    public void SalesByCustomerTotalsTheirOrder()
    {
        string name = NewName();
        string customerID = Save(name, Items("ROSE", "2", "FERN", "1"));
        JToken row = Sales("salesbycustomer", "CustomerID", customerID);
        Assert.Equal(name, (string)row["Name"]);
        // 2 roses (9.00) plus 1 fern (6.00) make 15.00.
        Assert.Equal(15.00m, (decimal)row["TotalSales"]);
    }

    [Fact]
    public void ExecuteSQLGivesRows()
    {
        DataTable prices = Data.ExecuteSQL("SELECT PlantCode, Price FROM Prices WHERE MinQuantity > 1 ORDER BY PlantCode, MinQuantity");
        // ROSE has two tiers above a quantity of one, listed in MinQuantity order.
        Assert.Equal(new[] { "FERN=5.25", "ROSE=3.75", "ROSE=3.00", "TULIP=0.95" }, prices.Rows.Cast<DataRow>().Select(row => row["PlantCode"] + "=" + row["Price"]));
    }

    [Fact]
    public void ExecuteSQLNonQRunsStatement()
    {
        Data.ExecuteSQLNonQ("CREATE OR REPLACE TABLE TestNotes (Note VARCHAR(50))");
        Data.ExecuteSQLNonQ("INSERT INTO TestNotes (Note) VALUES ('kept')");
        Assert.Equal("kept", Data.ExecuteSQL("SELECT Note FROM TestNotes").Rows.Cast<DataRow>().Single()["Note"]);
    }

    [Fact]
    public void SaveRecordRunsCommandWithParameters()
    {
        string name = NewName();
        string customerID = Save(name, Items("ROSE", "1"));
        SqlCommand command = new SqlCommand("UPDATE Customers SET Zip = @Zip WHERE Name = @Name");
        command.Parameters.AddWithValue("@Zip", "99501");
        command.Parameters.AddWithValue("@Name", name);
        Data.SaveRecord(command);
        Assert.Equal("99501", GetOrder(customerID).customer.TxtZip);
    }

    [Fact]
    public void SaveAndReturnRecordGivesRetValue()
    {
        // The procedure's OUT parameter RetValue is the value SaveAndReturnRecord must hand back.
        // ROSE has three rows in Prices, so the expected result is 3.
        Data.ExecuteSQLNonQ("CREATE OR REPLACE PROCEDURE CountPrices(PlantCode VARCHAR(20), OUT RetValue INT) SET RetValue = (SELECT COUNT(*) FROM Prices p WHERE p.PlantCode = PlantCode)");
        SqlCommand command = new SqlCommand("CountPrices");
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.AddWithValue("@PlantCode", "ROSE");
        Assert.Equal(3, Data.SaveAndReturnRecord(command));
    }

    [Fact]
    public void PricesByTierAndSkipsBadQuantities()
    {
        string customerID = Save(NewName(), Items("ROSE", "10", "FERN", "11", "TULIP", "0", "LAVENDER", "-2", "DAISY", "many"));
        // 10 roses reach the 3.75 tier (37.50), while 11 ferns still cost 6.00 each (66.00). The
        // zero, negative and non-numeric quantities leave no line at all.
        Assert.Equal(new[] { "FERN=66.00", "ROSE=37.50" }, LinePrices(customerID));
    }

    [Fact]
    public void ErrorsReachTheCaller()
    {
        string name = NewName();
        Save(name, Items("ROSE", "1"));
        Assert.StartsWith("Error saving order: Duplicate entry", Post("update.aspx?req=save", NewOrder(name, Items("FERN", "1"))));
        Exception error = Assert.Throws<Exception>(() => Data.ExecuteSQL("SELECT Missing FROM Prices"));
        // ExecuteSQL reports a failure as a plain Exception whose message ends with the failing
        // statement. ExecuteStoredProc instead lets the SqlException through.
        Assert.EndsWith(" - SELECT Missing FROM Prices", error.Message);
        Assert.ThrowsAny<SqlException>(() => Data.ExecuteStoredProc("MissingProcedure"));
        // An unknown fn gives an empty reply rather than an error.
        Assert.Equal("", Get("Callback.aspx?fn=unknown"));
    }
}
