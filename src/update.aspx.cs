/*
 * Serves the order screen. A POST body is parsed as OrderData and, depending on the req value, is
 * saved as a new order or replaces an existing order's lines. A GET returns either one customer's
 * order or the customer list. Save and update each run their customer procedure and item inserts
 * in one transaction on one connection, while item prices come from GETPRICE over a separate
 * connection. Every handler returns a string that Page_Load writes before ending the response.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Script.Serialization;

using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;

public partial class update : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
            Response.Clear();
            Response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
                Response.ContentType = "text/html";
                this.EnableViewState = false;
                string result = "";
                OrderData orderItems = new OrderData();
           
           if (Request.HttpMethod == "POST") {
                using (StreamReader reader = new StreamReader(Request.InputStream))
                {
                    string body = reader.ReadToEnd();

                    OrderData data = JsonConvert.DeserializeObject<OrderData>(body);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    

                   
                   
                    // Both handlers receive the object that JavaScriptSerializer builds here from
                    // the same body text.
                    orderItems = serializer.Deserialize<OrderData>(body);
                  
                }

                // A POST whose req is neither update nor save leaves result empty and writes an
                // empty body.
                if (Request["req"] == "update" ) {
                    result = UpdateOrder(orderItems);
                }
                if( Request["req"] == "save") {


                    result = SaveOrder(orderItems);
                }
               
               
              
             
                
            }

            if (Request.HttpMethod == "GET")
            {
                if (Request["customerID"] != null)
                {
                    result = GetOrderData(Request["customerID"]);
                }
                // If both customerID and req are present, the customer list replaces the order
                // data, because this check runs second.
                if (Request["req"] != null)
                {
                    result = GetAllCustomers();
                }
            }
            Response.Write(result);
            Response.End();
    }

    
    /// <summary>
    /// Inserts the customer with SaveCustomerInfo and takes the ID from its first result column. It
    /// builds the order ID from that ID plus four random letters, so customer 42 gives something
    /// like 42QXBT. Each line with a positive integer quantity is priced and inserted under that
    /// order ID, and all writes commit together. The returned value is JSON-encoded text for both
    /// success and error.
    /// </summary>
    protected string SaveOrder(OrderData orderItems)
    {
        string result = string.Empty;
        SqlTransaction sqlTran = null;

        try
        {
            string connectionString = ConfigurationManager.AppSettings["connectionString"];

            using (SqlConnection myConnection = new SqlConnection(connectionString))
            {
                myConnection.Open();
                sqlTran = myConnection.BeginTransaction();

                using (SqlCommand myCommand = new SqlCommand("SaveCustomerInfo", myConnection, sqlTran))
                {
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.Parameters.AddWithValue("@Name", orderItems.customer.TxtName);
                    myCommand.Parameters.AddWithValue("@FirstName", orderItems.customer.TxtFirstName);
                    myCommand.Parameters.AddWithValue("@LastName", orderItems.customer.TxtLastName);
                    myCommand.Parameters.AddWithValue("@Address", orderItems.customer.TxtAddress);
                    myCommand.Parameters.AddWithValue("@Zip", orderItems.customer.TxtZip);
                    myCommand.Parameters.AddWithValue("@PhoneMain", orderItems.customer.TxtPrimaryPhone);
                    myCommand.Parameters.AddWithValue("@PhoneCell", orderItems.customer.TxtAlternatePhone);
                    myCommand.Parameters.AddWithValue("@Email", orderItems.customer.TxtEmail);

                    // ExecuteScalar returns the first column of the first row. If there are no
                    // rows, the null result converts to 0, while a DBNull value throws.
                    int customerID = Convert.ToInt32(myCommand.ExecuteScalar());
                    string orderID = customerID.ToString() + RandomLetters.GenerateRandomLetters(4);

                    foreach (var item in orderItems.orderItems)
                    {
                        int quantity;
                        // Lines whose quantity text is empty, non-numeric, zero or negative are
                        // skipped; for example, "0" or "abc" inserts nothing.
                        if (Int32.TryParse(item.Value, out quantity) && quantity > 0)
                        {
                            // Fetch Price for each item
                            decimal price = GetPriceForItem(item.Key, quantity);
                            // The looked-up price is treated as a unit price, so @Price stores the
                            // line total; for example, 3 units at 2.50 gives 7.50.
                            decimal totalPrice = quantity * price;

                            using (SqlCommand orderCommand = new SqlCommand("SaveOrderItem", myConnection, sqlTran))
                            {
                                orderCommand.CommandType = CommandType.StoredProcedure;
                                orderCommand.Parameters.AddWithValue("@OrderID", orderID);
                                orderCommand.Parameters.AddWithValue("@CustomerID", customerID);
                                orderCommand.Parameters.AddWithValue("@ItemID", item.Key);
                                orderCommand.Parameters.AddWithValue("@QuantityOrdered", quantity);
                                orderCommand.Parameters.AddWithValue("@Price", totalPrice);
            
                                orderCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    // Commits only after every line insert succeeds; an exception before this
                    // point also rolls back the customer row.
                    sqlTran.Commit();
                    result = "Order saved successfully with Order ID: " + orderID;
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                if (sqlTran != null)
                {
                    sqlTran.Rollback();
                }
            }
            catch (Exception rollbackEx)
            {
                result = "Rollback failed: " + rollbackEx.Message;
            }
            result = "Error saving order: " + ex.Message;
        }

        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Serializing a string produces a quoted JSON string literal, so the client receives the
        // message in quotes with any special characters escaped.
        return serializer.Serialize(result);
    }



    /// <summary>
    /// Looks up the price for a plant code at a given quantity, using its own connection outside
    /// the caller's transaction. It returns 0 when the procedure yields no rows, so such lines are
    /// saved with a zero total.
    /// </summary>
    private decimal GetPriceForItem(string plantCode, int quantity)
    {
        decimal price = 0;
        string connectionString = ConfigurationManager.AppSettings["connectionString"];

        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            using (SqlCommand command = new SqlCommand("GETPRICE", connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@PlantCode", plantCode);
                command.Parameters.AddWithValue("@Quantity", quantity);

                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The cast needs the price column to arrive as a decimal (SQL decimal or
                        // money); a null or any other type throws.
                        price = (decimal)reader["price"];
                    }
                }
            }
        }

        return price;
    }


    /// <summary>
    /// Works like SaveOrder but keeps the client's order ID. It updates the customer through
    /// UpdateCustomerInfo, deletes all existing lines for TxtOrderID, then reinserts the submitted
    /// lines, so omitted or zero-quantity items drop out of the order. All steps share one
    /// transaction, so a failed insert restores the old lines.
    /// </summary>
    protected string UpdateOrder(OrderData orderItems)
    {

        string result = string.Empty;
        SqlTransaction sqlTran = null;

        try
        {
            string connectionString = ConfigurationManager.AppSettings["connectionString"];

            using (SqlConnection myConnection = new SqlConnection(connectionString))
            {
                myConnection.Open();
                sqlTran = myConnection.BeginTransaction();
                using (SqlCommand myCommand = new SqlCommand("UpdateCustomerInfo", myConnection, sqlTran))
                {
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.Parameters.AddWithValue("@Name", orderItems.customer.TxtName);
                    myCommand.Parameters.AddWithValue("@FirstName", orderItems.customer.TxtFirstName);
                    myCommand.Parameters.AddWithValue("@LastName", orderItems.customer.TxtLastName);
                    myCommand.Parameters.AddWithValue("@Address", orderItems.customer.TxtAddress);
                    myCommand.Parameters.AddWithValue("@Zip", orderItems.customer.TxtZip);
                    myCommand.Parameters.AddWithValue("@PhoneMain", orderItems.customer.TxtPrimaryPhone);
                    myCommand.Parameters.AddWithValue("@PhoneCell", orderItems.customer.TxtAlternatePhone);
                    myCommand.Parameters.AddWithValue("@Email", orderItems.customer.TxtEmail);

                    // The customer ID comes from UpdateCustomerInfo's first result column and is
                    // stored on each reinserted line.
                    int customerID = Convert.ToInt32(myCommand.ExecuteScalar());

                    // Deleting first leaves the order with exactly the submitted lines instead of
                    // adding them to the old ones.
                    using (SqlCommand deleteCommand = new SqlCommand("DeleteOrderItems", myConnection, sqlTran))
                    {
                        deleteCommand.CommandType = CommandType.StoredProcedure;
                        deleteCommand.Parameters.AddWithValue("@OrderID", orderItems.customer.TxtOrderID);
                        deleteCommand.ExecuteNonQuery();
                    }

                    string orderID = orderItems.customer.TxtOrderID;
                    foreach (var item in orderItems.orderItems)
                    {
                        int quantity;
                        if (Int32.TryParse(item.Value, out quantity) && quantity > 0)
                        {
                            // Fetch Price for each item
                            decimal price = GetPriceForItem(item.Key, quantity);
                            decimal totalPrice = quantity * price;

                            using (SqlCommand orderCommand = new SqlCommand("SaveOrderItem", myConnection, sqlTran))
                            {
                                orderCommand.CommandType = CommandType.StoredProcedure;
                                orderCommand.Parameters.AddWithValue("@OrderID", orderID);
                                orderCommand.Parameters.AddWithValue("@CustomerID", customerID);
                                orderCommand.Parameters.AddWithValue("@ItemID", item.Key);
                                orderCommand.Parameters.AddWithValue("@QuantityOrdered", quantity);
                                orderCommand.Parameters.AddWithValue("@Price", totalPrice);
            
                                orderCommand.ExecuteNonQuery();
                            }
                        }
                    }

                    sqlTran.Commit();

                    result = "Order for " + orderItems.customer.TxtFirstName + " " + orderItems.customer.TxtLastName + " updated successfully";
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                if (sqlTran != null)
                {
                    sqlTran.Rollback();
                }
            }
            catch (Exception rollbackEx)
            {
                result = "Rollback failed: " + rollbackEx.Message;
            }
            result = "Error saving order: " + ex.Message;
        }
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        return serializer.Serialize(result);
    }


    /// <summary>
    /// Returns every customer as Name and CustomerID pairs in an indented JSON array. CommandType
    /// stays Text, so the procedure name runs as a one-word batch, which SQL Server treats as a
    /// procedure call.
    /// </summary>
    private string GetAllCustomers()
    {
        string connectionString = ConfigurationManager.AppSettings["connectionString"];
        List<SelectOption> customers = new List<SelectOption>();


        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            using (SqlCommand command = new SqlCommand("GetAllCustomers", connection))
            {

                connection.Open();

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        customers.Add(new SelectOption
                        {
                            Name = reader["Name"].ToString(),
                            CustomerID = reader["CustomerID"].ToString(),
                           
                        });
                    }
                }
            }
        }

        string json = JsonConvert.SerializeObject(customers, Formatting.Indented);
        return json;
    }

    /// <summary>
    /// Reads one customer's order from GetOrderData, where each row repeats the customer columns
    /// next to one item. The customer is built from the first row only, and every row adds its item
    /// to both the dictionary and the list. With no rows, customer stays null and both collections
    /// are empty in the JSON.
    /// </summary>
    private string GetOrderData(string customerID)
    {

        string connectionString = ConfigurationManager.AppSettings["connectionString"];
        OrderData orderData = new OrderData();



        List<OrderItem> orderItemsList = new List<OrderItem>();
        Dictionary<string, string> orderItems = new Dictionary<string, string>();

        Customer customer = null;


        using (SqlConnection connection = new SqlConnection(connectionString))
        {
            using (SqlCommand command = new SqlCommand("GetOrderData", connection))
            {

                command.CommandType = CommandType.StoredProcedure;

                // Add the parameter for the stored procedure
                command.Parameters.AddWithValue("@CustomerID", customerID);

                connection.Open();


                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {

                        if (customer == null)
                        {
                            customer = new Customer
                            {
                                TxtName = reader["Name"].ToString(),
                                TxtFirstName = reader["FirstName"].ToString(),
                                TxtLastName = reader["LastName"].ToString(),
                                TxtAddress = reader["Address"].ToString(),
                                TxtZip = reader["Zip"].ToString(),
                                TxtPrimaryPhone = reader["PhoneMain"].ToString(),
                                TxtAlternatePhone = reader["PhoneCell"].ToString(),
                                TxtEmail = reader["email"].ToString(),
                                TxtOrderID = reader["OrderID"].ToString()
                            };
                        }

                        // Dictionary.Add throws if two rows share an ItemID, which fails the whole
                        // request.
                        orderItems.Add(reader["ItemID"].ToString(), reader["QuantityOrdered"].ToString());
                        orderItemsList.Add(new OrderItem
                        {
                            ItemID = reader["ItemID"].ToString(),
                            QuantityOrdered = reader["QuantityOrdered"].ToString()
                        });
                    }
                }
            }
        }

        orderData.customer = customer;
        orderData.OrderItemsList = orderItemsList;
        orderData.orderItems = orderItems;

        // The output holds customer, orderItems and OrderItemsList, so each item appears twice in
        // different shapes.
        string json = JsonConvert.SerializeObject(orderData, Formatting.Indented);

        return json;

    }

}
