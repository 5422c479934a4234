/*
 * Plain data-transfer types that the JSON serializers map request and response bodies onto by
 * property name. OrderData carries order lines in two shapes: orderItems maps item ID to quantity
 * text, and OrderItemsList holds the same pairs as objects.
 */
using System.Collections.Generic;

public class OrderData
{
    public Customer customer { get; set; }
    public Dictionary<string, string> orderItems { get; set; }

    public List<OrderItem> OrderItemsList { get; set; }
   

}

public class OrderData2
{
    public Customer Customer { get; set; }
    public List<OrderItem> OrderItems { get; set; }

}



public class Customer
{
    public string TxtName { get; set; }
    public string TxtFirstName { get; set; }
    public string TxtLastName { get; set; }
    public string TxtAddress { get; set; }
    public string TxtZip { get; set; }
    public string TxtPrimaryPhone { get; set; }
    public string TxtAlternatePhone { get; set; }
    public string TxtEmail { get; set; }
    public string TxtOrderID { get; set; }

  
}

public class SelectOption 
{
    public string Name { get; set; }
    public string CustomerID { get; set; }
  
}
public class OrderItem
{
    public string ItemID { get; set; }
    public string QuantityOrdered { get; set; }

   
}
