/*
 * Handles a request by reading the fn value, running the matching report procedure through
 * Data.ExecuteStoredProc, and writing its rows as JSON before ending the response.
 */
using System;
using System.Web;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;


public partial class Callback : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.Clear();
        Response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
        Response.ContentType = "text/html";
        this.EnableViewState = false;
        string result = "";
        // Any fn value other than these two cases leaves result empty, so the response body is
        // empty.
        switch (Request["fn"])
        {
            
            case "salesbycustomer":
                result = SalesByCustomer();
                break;
           
            case "salesbyplant":
               

                result = SalesByPlant();
                break;

          
        }
        Response.Write(result);
        Response.End();
    }


    public string SalesByPlant()
    {
        DataTable dt = Data.ExecuteStoredProc("SalesByPlant");
        // The output has the shape {"data":[...]}, where each DataTable row becomes an object
        // keyed by column name.
        string json = "{\"data\":" + Newtonsoft.Json.JsonConvert.SerializeObject(dt) + "}";
        return json;
    }

    public string SalesByCustomer()
    {
        DataTable dt = Data.ExecuteStoredProc("SalesByCustomer");
        string json = "{\"data\":" + Newtonsoft.Json.JsonConvert.SerializeObject(dt) + "}";
        return json;
    }

    private class ListItem
    {
        public string Name;
        public string Description;
        public string Price;
    }
}
