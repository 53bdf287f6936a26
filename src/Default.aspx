<%@ Page Language="C#" AutoEventWireup="true" Inherits="Dratavo.HealthMonitor._Default" %>
