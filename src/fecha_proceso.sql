create table fecha_proceso ( tabla varchar(50), fecha datetime )
