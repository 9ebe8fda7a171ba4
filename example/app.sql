CREATE TABLE app.orders (id NUMBER, note VARCHAR2(20));
CREATE SEQUENCE app.order_seq START WITH 1;

CREATE OR REPLACE PROCEDURE app.add_order AS
BEGIN
  INSERT INTO app.orders VALUES (app.order_seq.NEXTVAL, 'new');
END;
/
