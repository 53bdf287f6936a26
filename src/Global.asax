<%@ Application Language="C#" Inherits="Dratavo.HealthMonitor.Global" %>
