namespace Talrovel.Common.Helpers;
