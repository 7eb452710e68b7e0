<%@ Page Language="C#" MasterPageFile="~/LifeTracks.Master" Inherits="LifeTracks_WebRole.ItemRemovePage" %>
