<%@ Page Language="C#" Inherits="Callback" %>
