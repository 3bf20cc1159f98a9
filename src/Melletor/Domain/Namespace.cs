namespace Melletor.Domain;
