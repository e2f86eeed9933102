global using SydeTor.Chat.Navigation;
global using SydeTor.Chat.MessageViews;
global using SydeTor.Chat.Rendering;
global using System.Reflection;
global using System.Text;
global using System.Text.Json;
global using SydeTor.Chat;
